/*
 * Holds a deck as a list of cards, each naming a structure. A card stores only its name in XML;
 * setting Name resolves it through StructureData.GetData, so a card for an unknown structure keeps
 * null Data. Such cards are tolerated in several places: Count skips them, GetCard by index
 * removes them, and the sorter puts them first. Cards are compared by StructureData.DeckIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ArmadaData
{
    public class DeckData : BaseData
    {
        public const int MAX_DECK_NAME_LENGTH = 22;
        public class Card
        {
            public Card() { }
            /// <summary>
            /// Copies the name through the Name setter, which resolves the data again by name.
            /// </summary>
            public Card(StructureData data)
            {
                Name = data.GetName();
            }
            [XmlAttribute("Data")]
            public string Name {
                // Reads the name back from the resolved data, so it needs Data to be set.
                get { return Data.GetName(); }
                set { Data = StructureData.GetData(value); }
            }
            [XmlIgnore]
            public StructureData Data { get; private set; }
        }

        public class CardSorter : IComparer<Card>
        {
            public int Compare(Card a, Card b)
            {
                // A card without data sorts before any card with data, and two such cards compare
                // equal.
                if (a.Data == null) return b.Data == null ? 0 : -1;
                if (b.Data == null) return 1;
                return DeckData.Compare(a, b);
            }
        }

        public static CardSorter CardSort = new CardSorter();

        [XmlArrayItem("Card")]
        public List<Card> Cards = new List<Card>();
        [XmlIgnore]
        public int Count
        {
            // Counts only cards that resolved to structure data, so it can be less than
            // Cards.Count.
            get { return Cards.Where(x => x.Data != null).Count(); }
        }

        public DeckData()
        {
            // Replaces the plain list from the initializer with a DataList, which must derive from
            // List<Card> for this assignment to compile.
            Cards = new DataList<Card>();
        }
        /// <summary>
        /// Only the list is new; both decks share the same Card objects.
        /// </summary>
        public DeckData Clone()
        {
            DeckData data = new DeckData();
            data.Cards = new List<Card>(Cards);
            return data;
        }

        public StructureData GetCard(int index)
        {
            // Out-of-range indexes give null with no change.
            if (index >= Cards.Count || index < 0) return null;
            if (Cards[index].Data == null)
            {
                // A card that did not resolve is removed as a side effect, so later indexes shift
                // down by one.
                Cards.RemoveAt(index);
                return null;
            }
            return Cards[index].Data;
        }

        public Card GetCard(StructureData data)
        {
            foreach (var temp in Cards)
            {
                if (temp.Data == data) return temp;
            }
            return null;
        }

        public void RemoveCard(StructureData data)
        {
            // Removes only the first card whose data matches.
            var temp = Cards.Find(x => x.Data == data);
            if (temp == null) return;
            Cards.Remove(temp);
        }

        // a more efficient way of doing contains
        public bool ContainsCard(StructureData card)
        {
            return Cards.Find(x => x.Data == card) != null;
        }

        public bool ContainsCard(ActorData card)
        {
            foreach (var temp in Cards)
            {
                // Finds whether any structure in the deck produces the given actor.
                var production = temp.Data.GetBehavior<BehaviorDataProduction>();
                if (production != null && production.GetProductionData() == card) return true;
            }
            return false;
        }

        public void SetCard(int index, StructureData sd)
        {
            // Removing and then appending means the new card goes to the end, not into the old
            // slot: [A, B, C] with SetCard(0, D) becomes [B, C, D]. A null sd only removes.
            if (index < Cards.Count)
            {
                Cards.RemoveAt(index);
            }
            if (sd != null)
            {
                Cards.Add(new Card(sd));
            }
        }
        public Card AddCard(StructureData data)
        {
            var card = new Card(data);
            Cards.Add(card);
            return card;
        }

        public int FindIndex(StructureData sd)
        {
            return Cards.FindIndex(a => a.Data == sd);
        }

        public void Sort()
        {
            Cards.Sort(CardSort);
        }

        public override string ToString()
        {
            // Lists structure names in order, e.g. "{ tower, wall }".
            string str = "{ " + string.Join(", ", Cards.Select(e => e.Data.GetName())) + " }";
            return str;
        }

        public static int Compare(Card a, Card b)
        {
            // Positive when a has the higher DeckIndex, so sorting runs in ascending DeckIndex.
            return a.Data.DeckIndex - b.Data.DeckIndex;
        }
    }
}
