/*
 * Shows a message screen that waits for one event and closes itself when the event arrives. The
 * constructor starts listening and pushes the screen onto the manager, so building it is enough to
 * show it. HandleEvent passes the event to onSuccess and then dismisses the screen. Dismiss and
 * Hide both stop listening, so the handler gets no events after the screen leaves.
 */
using Microsoft.Xna.Framework;
using Glide;
using ArmadaData;
using Armada.Utils;

namespace Armada
{
    public class ScreenMessageEvent<M, T> : ScreenMessage<M> where M : ArmadaMenuManager
    {
        public delegate void EventFunc(object origin, T args);

        protected string _heading;
        private EventFunc _onSuccess;
        private EventListener<T> _eventListener;
        private bool _canCancel;

        public ScreenMessageEvent(M manager, string heading, bool canCancel, EventListener<T> eventListener, EventFunc onSuccess, System.Action onCancel) :
            base(manager, heading, PaneStyle.None, null, canCancel ? onCancel : null, canCancel ? Localization.Get(LocString.CANCEL) : null)
        {
            _canCancel = canCancel;
            _onSuccess = onSuccess;
            _eventListener = eventListener;

            _eventListener.Listen(HandleEvent);

            _heading = heading;

            Contents.SetPosition(
                new Rectangle((Screen.Width - Contents.Width) / 2, 50, Contents.Width, Contents.Height),
                new Point2((Screen.Width - Contents.Width) / 2, 50)
            );

            manager.Push(this);
        }

        void HandleEvent(object sender, T args)
        {
            _onSuccess(sender, args);
            Dismiss();
        }

        /// <summary>
        /// When canCancel is false the base receives no cancel action or label, and Close does
        /// nothing; the screen then leaves only through the event, Dismiss or Hide.
        /// </summary>
        public override void Close()
        {
            if (_canCancel) base.Close();
        }

        protected override void Dismiss()
        {
            _dismissed = true;
            Manager.Pop(this);
            _eventListener.StopListening(HandleEvent);
        }

        public override Tween Hide()
        {
            _eventListener.StopListening(HandleEvent);
            _dismissed = true;
            return base.Hide().OnComplete(() => Manager.PopPopup(this));
        }
    }
}
