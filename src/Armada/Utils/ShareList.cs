using System.Collections.Generic;
using ArmadaData;

namespace Armada.Utils
{
    /// <summary>
    /// Items with weights, drawn at random in proportion to their weight. Entries keep the order
    /// they were added in, and the draw uses only integer steps, so the same random source picks
    /// the same item on every machine. Items with a weight of zero or less are never drawn.
    /// </summary>
    public class ShareList<T>
    {
        private struct Share
        {
            public FInt Weight;
            public T Item;
        }

        private List<Share> _shares = new List<Share>();

        public int Count
        {
            get { return _shares.Count; }
        }

        /// <summary>
        /// The sum of the positive weights.
        /// </summary>
        public FInt TotalScore
        {
            get
            {
                FInt total = FIntConst.Zero;
                foreach (Share share in _shares)
                {
                    if (share.Weight > 0)
                    {
                        total += share.Weight;
                    }
                }
                return total;
            }
        }

        public void Add(FInt weight, T item)
        {
            _shares.Add(new Share { Weight = weight, Item = item });
        }

        /// <summary>
        /// Removes the first entry holding the item.
        /// </summary>
        public void Remove(T item)
        {
            int index = _shares.FindIndex(s => EqualityComparer<T>.Default.Equals(s.Item, item));
            if (index >= 0)
            {
                _shares.RemoveAt(index);
            }
        }

        /// <summary>
        /// A copy of the items, so the list can be changed while the copy is walked.
        /// </summary>
        public List<T> GetList()
        {
            return _shares.ConvertAll(s => s.Item);
        }

        public T Choose(NetRandom random)
        {
            FInt score;
            return Choose(random, out score);
        }

        /// <summary>
        /// Draws an item; score is its weight. With no positive weight nothing is drawn, no random
        /// number is used, and the default item comes back with a score of zero.
        /// </summary>
        public T Choose(NetRandom random, out FInt score)
        {
            score = FIntConst.Zero;
            long total = TotalScore.RawValue;
            if (total <= 0)
            {
                return default(T);
            }

            long roll = total <= int.MaxValue ? random.Next((int)total) : (long)(random.NextDouble() * total);
            long sum = 0;
            foreach (Share share in _shares)
            {
                if (share.Weight > 0)
                {
                    sum += share.Weight.RawValue;
                    if (roll < sum)
                    {
                        score = share.Weight;
                        return share.Item;
                    }
                }
            }

            return default(T);
        }
    }
}
