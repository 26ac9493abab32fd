/*
 * A prompt panel with a caption, a one-line edit box and Back and OK button hints, which Show
 * slides to a target position and Hide slides back to where it was created. Confirming through the
 * edit box's validate handler, the OK hint or Enter goes through Confirm, which may check the text
 * against RegexValidationString before hiding, firing DismissEvent and passing the text on.
 * Cancelling through the Back hint or Escape hides the panel, fires DismissEvent and calls the
 * cancel callback if one was given.
 */
using System;
using System.Text.RegularExpressions;
using GuiPanel = Glide.Tweener<float>;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.UI;
using ArmadaData;

namespace Armada
{
	public class WidgetTextEntry : AnimatedGroup
	{
		public Armada.Utils.EventListener<EventArgs> DismissEvent = new Armada.Utils.EventListener<EventArgs>();

		EditBox _textArea;
      	NuclearWinter.UI.Label label;
		Point2 _animateToPos;
		Point2 _returnToPos;
		Action _onCancel;
		public string Value
		{
			get { return _textArea.Text; }
		}
		public Action<string> OnValidationError;
		public string RegexValidationString = "";

		/// <summary>
		/// The getter returns 0 before the edit box exists; the setter has no such guard.
		/// </summary>
		public int MaxLength
		{
			get => _textArea == null ? 0 : _textArea.MaxLength;
			set => _textArea.MaxLength = value;
		}

		public string Text
		{
			get => _textArea == null ? String.Empty : _textArea.Text;
			set
			{
				if (_textArea != null)
				{
					_textArea.Text = value;
				}
			}
		}

		public WidgetTextEntry(Screen screen, string messageText, Rectangle anchoredRect, Point2 animateToPos, Action<string> onConfirm, string defaultText, Action onCancel, string confirmText, string cancelText) : base(screen)
		{
			if (defaultText == null)
				throw new ArgumentNullException("defaultText");
			if (confirmText == null)
				throw new ArgumentNullException("confirmText");

			// The rect's top-left corner is where Hide sends the panel back.
			_returnToPos = new Point2(anchoredRect.X, anchoredRect.Y);
			_animateToPos = animateToPos;
			_onCancel = onCancel;

			var _bg = new ArmadaImage(Screen, "ui/menus/textinputbg");
			AddChild(_bg);

			// The panel size comes from the background image, with 20 extra pixels of height.
			anchoredRect.Width = _bg.ContentWidth;
			anchoredRect.Height = _bg.ContentHeight + 20;
			AnchoredRect = AnchoredRect.CreateFixed(anchoredRect);

             label = new NuclearWinter.UI.Label(Screen, messageText, NuclearWinter.UI.Anchor.Start);
            label.WrapText = true;
            label.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(30, 30, 410, 25);
            label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
            label.Color = label.BaseColor = GUIManager.MenuTextColor;
            AddChild(label);

			_textArea = new EditBox(Screen, defaultText, null);
			_textArea.Frame = null;
            _textArea.EnableScrolling = false;
			_textArea.Font = Screen.Style.Fonts[(int) FontManager.GameFont.SnowstormRegular24];
			_textArea.TextColor = GUIManager.MenuTextColor;
			_textArea.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(40, 45, 321, 50);
			// Default limit; callers can change it afterwards through MaxLength.
			_textArea.MaxLength = 22;
			// Validating in the edit box confirms under the same rules as the OK hint.
			_textArea.ValidateHandler = (editBox) => {
				Confirm(onConfirm, editBox.Text);} ;
			AddChild(_textArea);

		    int margin = 20;

            _buttonHintTopPadding = margin;
            _buttonHintLeftPadding = margin;
			AddButtonHint(new ButtonHint(
				Screen,
				Buttons.B,
				ArmadaData.Localization.Get(LocString.MM_Back),
				GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (x, gp) => {
					Hide();
					DismissEvent.FireEvent(this, null);
					if (onCancel != null)
						onCancel();
				}
			), NuclearWinter.UI.Anchor.End, null, Orientation.Horizontal, margin);
			var okHint = new ButtonHint(
				Screen,
				Buttons.A,
				ArmadaData.Localization.Get(LocString.OKAY),
				GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, (x, gp) => {
					Confirm(onConfirm, _textArea.Text);
				}
			);
			okHint.SetAltKey(Keys.Enter);
			AddButtonHint(okHint, NuclearWinter.UI.Anchor.Start, null, Orientation.Horizontal, margin);
		}

		private void Confirm(Action<string> confirmFunc, string s)
		{
			// An empty pattern skips validation entirely.
			if (!String.IsNullOrEmpty(RegexValidationString))
			{
				try
				{
					Regex rejectRegex = new Regex(RegexValidationString);
					// The check passes if the pattern matches anywhere in the text unless the
					// pattern is anchored; on no match the prompt stays open and OnValidationError
					// receives the text.
					if (!rejectRegex.IsMatch(_textArea.Text))
					{
						if (OnValidationError != null)
						{
							OnValidationError(_textArea.Text);
						}

						return;
					}
					else
					{
						// The panel hides and DismissEvent fires before the confirm callback runs.
						Hide();
						DismissEvent.FireEvent(this, null);
						confirmFunc(_textArea.Text);
					}
				}
				catch (Exception)
				{
					// A pattern that cannot be parsed lands here; the warning is logged and the
					// prompt stays open without calling the callback.
					ArmadaDebug.DebugTools.Warn("Invalid regex string: " + RegexValidationString, ArmadaDebug.DebugTools.Categories.None);
				}
			}
			else
			{
				Hide();
				DismissEvent.FireEvent(this, null);
				confirmFunc(_textArea.Text);
			}
		}

		public Glide.Tween Show()
		{
			// Focus goes to the edit box so typing reaches it at once; the slide-in takes 0.5
			// seconds with a bounce, the slide-out in Hide 0.2 seconds.
			Screen.Focus(_textArea);
			return AnimateTo(_animateToPos.X, _animateToPos.Z, 0.5f).Ease(UIUtils.EaseBounce);
		}

		public Glide.Tween Hide()
		{
			return AnimateTo(_returnToPos.X, _returnToPos.Z, 0.2f).Ease(Glide.Ease.QuadIn);
		}

		protected internal override void OnOSKeyPress(OSKey _key)
		{
            // Escape behaves like the Back hint; other keys go to the base handler.
            if (_key == OSKey.Escape)
            {
                Hide();
                DismissEvent.FireEvent(this, null);
                if (_onCancel != null)
                    _onCancel();
            }
            else
                base.OnOSKeyPress(_key);
		}
	}
}
