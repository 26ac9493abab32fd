using System;
using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
#if false // repeats DialogType.cs, which is built and carries Talk and StoryRetryTalk
    public enum DialogType
    {
        Talk,
        PersistentTalk,
        StoryRetryTalk,
        PersistentRetry
    }
#endif
    /// <summary>
    /// XmlAttribute fields persist between sessions. XmlIgnore fields hold runtime typing state.
    /// </summary>
    public class Dialog
    {
        public string Name = "";
        public string DialogString = "";

        [XmlAttribute]
        public bool CanSkip = true;

        [XmlAttribute]
        public bool UseDisplayTimer = true;
        [XmlIgnore]
        public Actor Activator;

        [XmlIgnore]
        public bool IsDialogActive = false;

        [XmlIgnore]
        public FInt DialogDisplayTimer;
        [XmlIgnore]
        public FInt DialogCharacterAdvanceTimer = 0;
        /// <summary>
        /// Index of the last shown character. DialogString.Length - 1 means the line is fully
        /// shown.
        /// </summary>
        [XmlIgnore]
        public int DialogPointer = 0;

        [XmlIgnore]
        public bool DoAdvance = true;

        [XmlAttribute]
        public bool DialogRead = false; //have we ever read this dialog to the end?

        [XmlAttribute]
        public DialogType DialogType { get; set; }

        [XmlAttribute]
        public int Speaker = -1;
        [XmlAttribute]
        public string OnCompleteEventName;

        [XmlAttribute]
        public string NextDialog;

        [XmlIgnore]
        public bool RemoveFlag = false;
        [XmlIgnore]
        public int YOffset;
        [XmlIgnore]
        public int Faction = -1;

        /// <summary>
        /// Captured when the line is activated and not refreshed afterwards.
        /// </summary>
        [XmlIgnore]
        public bool HasNext;

        public Dialog()
        {
        }
    }
}
