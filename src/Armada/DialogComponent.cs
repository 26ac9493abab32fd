/*
 * Runs an entity's conversation: an ordered list of Dialog lines, the index of the current one,
 * and a separate list of short-lived barks. InitConversation builds the list from localized
 * strings and parses prefix markers for the speaker and for a mission-starting event. Activate is
 * called on each interaction: it either jumps barks to their end while text is still typing, or
 * starts or advances the current line. Update runs once per frame. It ages barks, cancels the
 * current line when its activator's faction talks to another component or leaves range, tracks how
 * long the confirm action is held, and reveals characters through UpdateDialogCharacterPointer.
 * When a line finishes, DialogComplete saves persistent conversations and raises the line's named
 * event.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System;
using Armada.Graphics;
using Armada.Graphics.EntityRenderers;
using Armada.Utils;
using static ArmadaData.Bindings;
using System.Collections;
using ArmadaData;

namespace Armada
{
    public class DialogComponent
    {
        /// <summary>
        /// Ordered conversation lines, indexed by CurrentDialog; an index outside the list makes
        /// GetCurrentDialog return null rather than throw.
        /// </summary>
        public List<Dialog> NPCDialog;
        public int CurrentDialog;


        /// <summary>
        /// Speaker entity for the conversation; InitConversation fills it from a speaker id prefix
        /// or, failing that, with the owning entity.
        /// </summary>
        [XmlIgnore]
        public EntityReference<GameplayEntity> InteractionEntity;
        [XmlIgnore]
        public bool Complete = false; // If true, this conversation has been previously completed, we just need to read this bool and remove.
        /// <summary>
        /// Prefix of the localization keys read by InitConversation, and the id used to store
        /// completion in SaveData.
        /// </summary>
        [XmlIgnore]
        public string Conversation;

        [XmlIgnore]
        public DialogRenderer Renderer;
        /// <summary>
        /// Lines shown outside the conversation; Update drains their display timers and removes
        /// those flagged for removal.
        /// </summary>
        [XmlIgnore]
        public List<Dialog> ActiveBarks;
        [XmlIgnore]
        public bool IsTalkTarget = false;

        /// <summary>
        /// Maximum tile distance between this entity and the activator before Update cancels the
        /// current line.
        /// </summary>
        public int InteractionRange = 2;

        /// <summary>
        /// Rebuilt on every Update: every bark present at the start of the frame, plus the current
        /// line while it is active.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<Dialog> DialogsToDraw
        {
            get { return _activeDialogsThisFrame; }
        }

        /// <summary>
        /// Delay added after each revealed character. TimePerStop is used after '.', '!' and '?'.
        /// Example "Hi.": 'i' is shown once 0.02 has elapsed, then '.', which adds 0.3 before the
        /// line counts as finished.
        /// </summary>
        private readonly FInt TimePerCharacter = 0.02f;
        private readonly FInt TimePerStop = 0.3f;
        private bool _isDialogActive = false;
        private List<Dialog> _activeDialogsThisFrame;

        private GameplayEntity _entity;
        /// <summary>
        /// Once _holdTimer passes this, characters arrive every 0.005, and a finished line
        /// activates the next one by itself.
        /// </summary>
        FInt HoldTime = 0.5;
        /// <summary>
        /// Grows in Update while BuildStructure is held on the activator's gamepad, and drops to 0
        /// on any frame it is not held.
        /// </summary>
        private FInt _holdTimer;

        /// <summary>
        /// Reflects the list built by the last Update, not the per-Dialog IsDialogActive flags.
        /// </summary>
        public bool IsDialogActive { get { return _activeDialogsThisFrame.Count() > 0; } }

        public DialogComponent( GameplayEntity entity )
        {
            _entity = entity;
            ActiveBarks = new List<Dialog>();
            NPCDialog = new List<Dialog>();
            _activeDialogsThisFrame = new List<Dialog>();
        }

        /// <summary>
        /// XmlSerializer requires this parameterless form; it leaves _entity and Renderer unset
        /// until PostLoad supplies them.
        /// </summary>
        public DialogComponent()
        {
            ActiveBarks = new List<Dialog>();
            NPCDialog = new List<Dialog>();
            _activeDialogsThisFrame = new List<Dialog>();
        }

        public void PostLoad( GameplayEntity entity )
        {
            _entity = entity;
            Renderer = new DialogRenderer(entity);
        }

        public Dialog GetCurrentDialog()
        {
            if (CurrentDialog >= NPCDialog.Count || CurrentDialog < 0)
                return null;
            return NPCDialog[CurrentDialog];
        }

        /// <summary>
        /// Returns null whenever HasNext is false. While no line is active it returns the current
        /// line, because Activate would start that line instead of advancing.
        /// </summary>
        public Dialog GetNextDialog()
        {
            if (!HasNext())
                return null;

            if (IsDialogActive == false)
                return GetCurrentDialog();

            return NPCDialog[GetNextDialogIndex()];
        }

        /// <summary>
        /// True when the current line is idle, empty or fully revealed (pointer at its last index),
        /// and false while it is still typing or when there is no current line.
        /// </summary>
        public bool IsReady()
        {
            Dialog d = GetCurrentDialog();
            if (d == null)
                return false;

            return (d.IsDialogActive == false || (!(d.DialogString != null && d.DialogString.Length > 0))
                || (d.DialogPointer == d.DialogString.Length - 1));
        }

        public void Activate( Actor activator )
        {
            Dialog d = GetCurrentDialog();

            if (!IsReady()) // Skip to the end.
            {
                // Also taken when there is no current line, since IsReady is false then; only
                // entries in ActiveBarks are moved to their last character.
                SkipActiveToEnd();
                return;
            }

            if (d.IsDialogActive)
            {
                CurrentDialog = GetNextDialogIndex();
                d = GetCurrentDialog();
            }

            if (d != null)
            {
                d.Activator = activator;
                d.IsDialogActive = true;
                d.DoAdvance = true;

                // Restarts typing from the first character. Setting the faction's TalkTarget is
                // what Update checks to cancel this line if that faction later talks to another
                // component.
                d.DialogPointer = 0;
                d.DialogCharacterAdvanceTimer = GetTimePerCharacter(activator, ' ');
                activator.Faction.TalkTarget = this;
                // Captured once here; changes to the list afterwards do not refresh it.
                d.HasNext = HasNext( );
            }
            // When d is null, DialogComplete finds no current line and does nothing; an empty
            // string completes straight away.
            if ((d == null) || (!(d.DialogString != null && d.DialogString.Length > 0)))
            {
                DialogComplete(); // We've initialized the dialog, but we have nothing to say.
            }
        }

        public void SkipActiveToEnd()
        {
            foreach (Dialog d in ActiveBarks)
            {
                d.DialogPointer = d.DialogString.Length - 1;
            }
        }

        /// <summary>
        /// An unknown name leaves CurrentDialog unchanged, and with duplicate names the first match
        /// wins.
        /// </summary>
        public void SetDialog( string d )
        {
            int i = NPCDialog.FindIndex(f => f.Name == d);
            if (i >= 0)
                CurrentDialog = i;
        }

        /// <summary>
        /// Replaces the whole conversation with this single line and points at it.
        /// </summary>
        public void SetDialog( Dialog d )
        {
            NPCDialog.Clear();
            NPCDialog.Add(d);
            CurrentDialog = 0;
        }

        public void AddDialog(Dialog d)
        {
            NPCDialog.Add(d);
        }

        /// <summary>
        /// Barks are handled before the conversation line, and _activeDialogsThisFrame is cleared
        /// first, so DialogsToDraw holds only this frame's lines.
        /// </summary>
        public void Update( FInt dt )
        {
            _activeDialogsThisFrame.Clear();

            bool holding = false;
            foreach (Dialog dialog in ActiveBarks)
            {
                dialog.DialogDisplayTimer -= dt;
                dialog.DialogCharacterAdvanceTimer -= dt;
                UpdateDialogCharacterPointer(dialog, dt);
                // Barks with UseDisplayTimer false never expire here. A flagged bark is already in
                // this frame's draw list, so it is drawn one last time before RemoveAll drops it.
                if (dialog.DialogDisplayTimer <= 0 && dialog.UseDisplayTimer)
                {
                    dialog.RemoveFlag = true;
                }
                _activeDialogsThisFrame.Add(dialog);
            }
            ActiveBarks.RemoveAll(x => x.RemoveFlag == true);

            Dialog d = GetCurrentDialog();
            if (d != null && d.Activator != null)
            {
                if (d.Activator.Faction != null && d.Activator.Faction.TalkTarget != this)
                {
                    // If someone else has started interacting with me, remove myself from it.
                    d.IsDialogActive = false;
                }
                else
                {
                    FInt dist = Point2.TileDistance(_entity.GridPosition, d.Activator.GridPosition);

                    // InitConversation creates lines with UseDisplayTimer false, so those lines
                    // skip this branch and end by range or by typing. A timed line completes and
                    // is marked read when its timer reaches zero.
                    if (d.UseDisplayTimer && d.DialogDisplayTimer > 0)
                    {
                        d.DialogDisplayTimer -= dt;
                        if (d.DialogDisplayTimer <= 0)
                        {
                            d.IsDialogActive = false;
                            DialogComplete();
                            d.DialogRead = true;
                        }
                    }
                    else if (dist > _entity.DialogComponent.InteractionRange)
                    {
                        // Leaving range cancels the line and restarts the conversation from its
                        // first line.
                        d.IsDialogActive = false;
                        CurrentDialog = 0;
                    }
                }
                // BuildStructure held on the activator player's gamepad feeds _holdTimer, which
                // GetTimePerCharacter and the auto-advance in UpdateDialogCharacterPointer read.
                if (d.IsDialogActive)
                {
                    Player player = PlayerGroup.Active.FindByArmy(d.Activator.PlayerIndex);
                    if (player != null)
                    {
                        int gamepad = player.GetGamepadIndex();
                        if (Singleton<GameInputManager>.Use.IsActionPressed(GameActions.BuildStructure, gamepad))
                        {
                            _holdTimer += dt;
                            holding = true;
                        }
                    }
                    _activeDialogsThisFrame.Add(d);
                }
                // Also runs for a line that was just cancelled, so its pointer and timer reset
                // there through the inactive branch.
                UpdateDialogCharacterPointer(d, dt);
            }
            else if (CurrentDialog > 0)
            {
                // With no activator, a conversation that has moved past its first line resets once
                // the first faction's commander is more than 4 units away (squared XZ length over
                // 16).
                if ((_entity.WorldPosition - _entity.World.Factions.First().Value.Commander.WorldPosition).LengthSquaredXZ() > (4 * 4))
                {
                    CurrentDialog = 0;
                }
            }

            if (!holding && _holdTimer > 0)
            {
                _holdTimer = 0;
            }
        }

        /// <summary>
        /// Does nothing for empty strings. While the line is active and advancing, the activator's
        /// BuildStructure input jumps it to the end; otherwise the timer drains and characters are
        /// revealed. An inactive line is reset to its start, and a finished line can auto-advance
        /// while the button is held.
        /// </summary>
        public void UpdateDialogCharacterPointer(Dialog dialog, FInt dt)
        {
            if (dialog.DialogString == null || dialog.DialogString.Length <= 0)
                return;
            if (dialog.IsDialogActive && dialog.DoAdvance)
            {
                // Needs the pointer past 0, so a skip cannot happen on the frame the line was
                // started.
                if (dialog.CanSkip && dialog.DialogPointer > 0 && dialog.Activator != null)
                {
                    if (dialog.Activator.Faction.FactionInputController.GetInput().GetAction(Input.ActionType.eBuildStructure))
                    {
                        dialog.DoAdvance = false;
                        dialog.DialogPointer = dialog.DialogString.Length - 1;
                        dialog.DialogCharacterAdvanceTimer = GetTimePerCharacter(dialog.Activator, ' ');
                        DialogComplete();
                        dialog.DialogRead = true;
                        return;
                    }
                }
                dialog.DialogCharacterAdvanceTimer -= dt;
                if (dialog.DialogCharacterAdvanceTimer <= 0)
                {
                    // One sound per frame at most: the chat cue when typing begins, the text cue
                    // after that, and only if an active camera shows the line.
                    if (IsVisible(dialog))
                    {
                        if (dialog.DialogPointer == 0)
                            Singleton<AudioManager>.Use.PlayCue("event:/ui/game_npc_chat", 1f, 0, 1);
                        else
                            Singleton<AudioManager>.Use.PlayCue("event:/ui/game_npc_text", 1f, 0, 1);
                    }

                    // Consumes several characters in one frame when dt is large. Example: timer
                    // -0.05 with 0.02 steps reveals three characters, and the timer ends at +0.01.
                    while (dialog.DialogCharacterAdvanceTimer <= 0)
                    {
                        if (dialog.DialogPointer + 1 == dialog.DialogString.Length)
                        {
                            dialog.DoAdvance = false;
                            // Only the current conversation line triggers completion; a bark that
                            // finishes typing just stops.
                            if (dialog == GetCurrentDialog())
                                DialogComplete();
                            dialog.DialogRead = true;
                            return;
                        }
                        dialog.DialogPointer++;
                        char c = dialog.DialogString[dialog.DialogPointer];
                        dialog.DialogCharacterAdvanceTimer += GetTimePerCharacter(dialog.Activator, c);
                    }
                }
            }
            else
            {
                if (!dialog.IsDialogActive)
                {
                    dialog.DialogCharacterAdvanceTimer = GetTimePerCharacter(dialog.Activator, ' ');
                    dialog.DoAdvance = true;
                    dialog.DialogPointer = 0;
                }
                else if (_holdTimer > HoldTime)
                {
                    Activate(dialog.Activator);
                }
            }
        }

        /// <summary>
        /// Holding the action for longer than HoldTime overrides punctuation pauses with a flat
        /// 0.005 per character.
        /// </summary>
        private FInt GetTimePerCharacter(GameplayEntity activator, char character = ' ')
        {
            if (activator != null && _holdTimer > HoldTime)
            {
                Player player = PlayerGroup.Active.FindByArmy(activator.PlayerIndex);
                if (player != null)
                {
                    int gamepad = player.GetGamepadIndex();
                    if (Singleton<GameInputManager>.Use.IsActionPressed(GameActions.BuildStructure, gamepad))
                    {
                        return 0.005;
                    }
                }
            }
            return (character == '.' || character == '!' || character == '?') ? TimePerStop : TimePerCharacter;
        }

        /// <summary>
        /// Only the last line of a PersistentTalk conversation marks it complete in SaveData. Any
        /// non-empty OnCompleteEventName is raised on the entity, passing the line's activator.
        /// </summary>
        private void DialogComplete()
        {
            Dialog d = GetCurrentDialog();
            if ( HasNext() == false && d != null && d.DialogType == DialogType.PersistentTalk )
            {
                Complete = true;
                SaveData.SetConversationStatus(Conversation, true);
            }

            if (d != null && d.OnCompleteEventName != null && d.OnCompleteEventName != "")
            {
                _entity.ExecuteEvent(EventType.OnNamedEvent, d.OnCompleteEventName, d.Activator);
            }
        }
        
        /// <summary>
        /// Reads keys "&lt;conversationName&gt;_0", "_1" and so on (enum parse ignores case) and
        /// stops at the first missing one, so a gap ends the list. Any previous lines are
        /// discarded.
        /// </summary>
        public void InitConversation( string conversationName, DialogType dialogType )
        {
            Conversation = conversationName;
            Complete = SaveData.GetConversationStatus(Conversation);

            NPCDialog.Clear();
            int index = 0;
            while( true )
            {
                LocString key;
                if( !Enum.TryParse( conversationName + "_" + index, true, out key ) )
                {
                    break;
                }

                string d = Localization.Get(key, "");
                int speaker = -1;

                // '~' sets speaker -2. A backtick pair wraps a numeric entity id, for example
                // "`12`Hello" gives speaker 12 and text "Hello"; an id that fails to parse becomes
                // 0.
                if (d.Length > 0 && d[0] == '~')
                {
                    speaker = -2;
                    d = d.Substring(1);
                }
                else if (d.Length > 0 && d[0] == '`')
                {
                    d = d.Substring(1);
                    string[] parts = d.Split("`".ToCharArray(), 2);
                    int.TryParse(parts[0], out speaker);
                    d = parts[1];

                    Entity entity;
                    if (InteractionEntity.Get(_entity.World) == null && _entity.World.EntitiesById.TryGetValue(speaker, out entity))
                    {
                        InteractionEntity = new EntityReference<GameplayEntity>(entity);
                    }
                }
                else if (InteractionEntity.Get(_entity.World) == null)
                {
                    InteractionEntity.Set(_entity);
                }
               
                string onCompleteEventName = null;
                // Takes the form "&event:mission:text", for example "&go:m1:Ready?" gives event
                // "go", mission "m1" and text "Ready?". Fewer than three parts keeps the rest as
                // text with no event. A matching named event that starts the mission is added to
                // the entity.
                if (d.Length > 0 && d[0] == '&')
                {
                    d = d.Substring(1);
                    string[] parts = d.Split(":".ToCharArray(), 3);
                    if (parts.Length == 3)
                    {
                        onCompleteEventName = parts[0];
                        string mission = parts[1];
                        d = parts[2];

                        EventData ed = new EventData();
                        ed.Type = EventType.OnNamedEvent;
                        ed.EventName = onCompleteEventName;

                        ScopeData sd = new ScopeData();

                        ActionData action = new ActionData();
                        action.Type = ActionType.StartMission;
                        action.Data = mission;

                        ed.Scopes.Add(sd);
                        sd.Actions.Add(action);
                        _entity.AddEvent(ed);

                        // Force the dialog type to be retry if the mission has been completed.
                        // We don't currently check the save the dialog type, so this has to happen before it is constructed here.
                        if (dialogType == DialogType.Talk)
                        {
                            // Loads the mission's world file by its lower-cased name. If its save
                            // key is unlocked, the lines built so far are retyped by the loop, and
                            // this line and later ones take the new type through dialogType.
                            Session session = SessionIO.Load(Filesystem.GetModFile("worlds/" + mission.ToLowerInvariant() + ".xml"), GameRules.Usage.Game, false);
                            if (session != null && session.Description.SaveKey.HasValue)
                            {
                                if (SaveData.IsUnlocked(session.Description.SaveKey.Value))
                                {
                                    dialogType = DialogType.PersistentRetry;
                                    foreach (Dialog dialog in NPCDialog)
                                    {
                                        dialog.DialogType = DialogType.PersistentRetry;
                                    }
                                }
                            }
                        }
                    }
                }
                // Conversation lines get no display timer and an empty NextDialog, so they advance
                // in list order.
                Dialog newDialog = new Dialog()
                {
                    DialogString = d,
                    NextDialog = "",
                    UseDisplayTimer = false,
                    DialogType = dialogType,
                    Speaker = speaker,
                    OnCompleteEventName = onCompleteEventName,
                };
                NPCDialog.Add(newDialog);

                ++index;
            }
        }

        public void Deactivate()
        {

        }

        /// <summary>
        /// False when there is no current line, when a NextDialog name is not found, or when the
        /// index runs past the end.
        /// </summary>
        public bool HasNext()
        {
            int nextIndex = GetNextDialogIndex();
            return (nextIndex != -1 && nextIndex < NPCDialog.Count);
        }
        
        /// <summary>
        /// Example: CurrentDialog 2 with no NextDialog and no event gives 3. A line with an event
        /// but no NextDialog gives its own index, so activating again replays that line. A
        /// NextDialog name jumps to the first line with that name.
        /// </summary>
        private int GetNextDialogIndex()
        {
            Dialog d = GetCurrentDialog();
            if (d == null)
                return -1;

            if (d.NextDialog == null || d.NextDialog == "")
            {
                //if we have an event connected to this dialog and no next-ness, we're done with the talking
                if (d.OnCompleteEventName == null)
                    return CurrentDialog + 1;
                else
                    return CurrentDialog;
            }
            else
                return NPCDialog.FindIndex(f => f.Name == d.NextDialog);
        }

        /// <summary>
        /// True if any active camera reports the line visible for this entity.
        /// </summary>
        public bool IsVisible(Dialog dialog)
        {
            return _entity.World.Cameras.Any(c => c.Active && c.IsDialogVisible(_entity, dialog));
        }
    }
}
