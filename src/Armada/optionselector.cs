/*
 * Builds a menu button that cycles through a list of values. A primary click or pad right moves to
 * the next value, and a secondary click or pad left moves back, both wrapping around. Each change
 * raises EventValueChanged and plays a scroll cue. Sizing covers the longest option text and the
 * title. Draw shows either the title above the value beside the pog, or one centred "title value"
 * string.
 */
using System;
using System.Collections.Generic;
using Armada.Graphics;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

namespace Armada
{
	public class TextTransformFunc
	{
		/// <summary>
		/// Puts a space before each capital letter that does not start a word: "FullScreen" becomes
		/// "Full Screen", and "HDR" becomes "H D R".
		/// </summary>
		public static string CamelToSpace<T>(T input)
		{
			string str = input.ToString();
			return System.Text.RegularExpressions.Regex.Replace(str, "(\\B[A-Z])", " $1");
		}
	}

	public class OptionSelector<T> : MainMenuButton
	{
		public Action<T> EventValueChanged;
		public Func<T, string> TextTransformFunc;
		public bool InlineTitle;

		/// <summary>
		/// Needs a non-empty list and an index inside it, or the indexer throws.
		/// </summary>
		public T Value {
			get { return _options [_optionIndex];}
		}

		private static Color _titleColor = GUIManager.GrayLabelColor;
		private static Color _optionColor = GUIManager.MenuTextColor;
		private static Color _highlightColor = GUIManager.ButtonHoverColor;
		private List <T> _options = new List <T> ();
		private int _optionIndex;
		private string _title = "";
		private FontManager.GameFont _titleFont;
		private FontManager.GameFont _optionFont;

		public OptionSelector (NuclearWinter.UI.Screen screen, string title, FontManager.GameFont titleFont, FontManager.GameFont optionFont, AudioManager.ButtonStyle audioType, bool scaleBackground, int heightVersion = 0)			
			: base(screen, "", null, titleFont, FontManager.GameFont.SnowstormRegular22, audioType, Singleton<GUIManager>.Use.OptionSelectorPog, Singleton<GUIManager>.Use.LargeButtonLockPog, Singleton<GUIManager>.Use.OptionSelectorPogHighlight, scaleBackground, heightVersion)
		{
			_title = title;
			_titleFont = titleFont;
			_optionFont = optionFont;
			_options = new List <T> ();
			// A primary click goes through ClickHandler and advances the option.
			ClickHandler += IncrementOption;
		}

		protected internal override void UpdateContentSize ()
		{
			string maxText = "";
			// The longest option is chosen by character count, not measured width, and on a tie
			// the first one is kept.
			foreach (T option in _options) {
				string str = "";
				if (TextTransformFunc != null) 
				{
					str = TextTransformFunc (option);
				} 
				else 
				{
					str = option.ToString ();
				}
				maxText = str.Length > maxText.Length ? str : maxText;
			}

			var optionFont = FontManager.GetFont (_optionFont);
			if (optionFont != null) {
				_textWidth = (int)(optionFont.MeasureString (maxText).X * Scale);
				_textHeight = (int)(optionFont.MeasureString (maxText).Y * Scale);
			}
			// Whichever is larger, the title or the option text, sets each dimension.
			if (Font != null) {
				_textWidth = Math.Max ((int)(Font.MeasureString (_title).X * Scale), _textWidth); 
				_textHeight = Math.Max ((int)(Font.MeasureString (_title).Y * Scale), _textHeight); 
			}
			if (_scaleBackground)
			{
				if (Pog == null)
					return;

				// Same width formula as the checkbox, plus horizontal padding.
				ContentWidth = (int)(_textWidth + (int)(Pog.Width * Scale * 1.15f) * Scale) + this.Padding.Horizontal;
				ContentHeight = (int)((float)(_background.Height) * Scale) + this.Padding.Vertical;
			}
			else
			{
				if (_background != null)
				{
					// Without scaling, the widget is at least as big as its background texture.
					ContentWidth = Math.Max (_background.Width, _textWidth + this.Padding.Horizontal);
					ContentHeight = Math.Max (_background.Height, _textHeight + this.Padding.Vertical);
				}
			}
		}

		private void DecrementOption (NuclearWinter.UI.Button b)
		{
			_optionIndex--;
			// Stepping back from index 0 wraps to the last option; an empty list would leave the
			// index at -1.
			if (_optionIndex < 0) 
			{
				_optionIndex = _options.Count - 1;
			}
			if (EventValueChanged != null) 
			{
				EventValueChanged (_options [_optionIndex]);
			}
			Singleton<AudioManager>.Use.PlayCue ("event:/ui/menu_nav_scroll_left");
		}

		private void IncrementOption (NuclearWinter.UI.Button b)
		{
			_optionIndex++;
			if (_optionIndex >= _options.Count) 
			{
				_optionIndex = 0;
			}
			if (EventValueChanged != null) 
			{
				EventValueChanged (_options [_optionIndex]);
			}
			Singleton<AudioManager>.Use.PlayCue ("event:/ui/menu_nav_scroll_right");
		}

		protected internal override bool OnMouseDown (Point _hitPoint, int _iButton)
		{
			// A secondary press is consumed here so the base does not treat it as a press; the
			// matching mouse-up then steps backward.
			if (_iButton == this.Screen.Game.InputMgr.SecondaryMouseButton) 
			{
				return true;
			}
			return base.OnMouseDown (_hitPoint, _iButton);
		}

		protected internal override void OnMouseUp (Point _hitPoint, int _iButton)
		{
			var game = this.Screen.Game;
			if (_iButton == game.InputMgr.SecondaryMouseButton) 
			{
				DecrementOption (this);
			}
			base.OnMouseUp (_hitPoint, _iButton);
		}

		protected internal override void OnPadMove (Direction _direction, int gamepadIndex)
		{
			// Left and right cycle values only while focused; GetSibling returns null for those
			// directions, so the pad cannot move sideways out of this widget.
			if (HasFocus)
			{
				if (_direction == Direction.Left)
					DecrementOption(this);
				if (_direction == Direction.Right)
					IncrementOption(this);
			}
			base.OnPadMove (_direction, gamepadIndex);
		}

		public override Widget GetFirstFocusableDescendant (Direction _direction, int gamepadIndex)
		{
			if (!CanFocus)
			{
				return null;
			}
			return this;
		}

		public override Widget GetSibling (Direction _direction, Widget _child, int gamepadIndex)
		{
			if (_direction == Direction.Left || _direction == Direction.Right)
			{
				return null;
			}
			return base.GetSibling (_direction, _child, gamepadIndex);
		}

		public void SetOptions (List<T> options)
		{
			// The list is stored by reference and _optionIndex is kept, so call SetSelection
			// afterwards; Draw shows "NoImp" if the index is past the end.
			_options = options;
			UpdateContentSize ();
		}

		public void SetSelection (T selection)
		{
			// A value not in the list falls back to the first option.
			_optionIndex = _options.IndexOf (selection);
			if (_optionIndex < 0) 
			{
				_optionIndex = 0;
			}
		}

		public override void Draw ()
		{
			if (!Visible)
			{
				return;
			}

			Vector2 title = FontManager.GetFont (_titleFont).MeasureString (_title) * Scale;

			Color color = (HasFocus || IsHovered) ? _highlightColor : _optionColor;
			Rectangle menuRect; 
			Rectangle overlayRect;

			DrawBackgroundAndComputeRects (out menuRect, out overlayRect);

			if (!InlineTitle) {
				string currentOption = "NoImp";
				if (_options != null && _optionIndex < _options.Count) {
					currentOption = _options [_optionIndex].ToString ();
					if (TextTransformFunc != null) {
						currentOption = TextTransformFunc (_options [_optionIndex]);
					}
				}
				// The title and the value are stacked to the right of the pog rect.
				Vector2 valPos = new Vector2 (menuRect.X + menuRect.Width + 5, overlayRect.Center.Y - _textHeight / 2 + 2);
				var valueScale = Font.MeasureString (currentOption) * Scale;
				// Example: centre Y 100, title and value each 30 high gives (30 + 30 − 10) / 2 =
				// 25, so the title sits at Y 70 and the value at Y 95.
				Vector2 titlePos = new Vector2 (valPos.X, LayoutRect.Center.Y - (title.Y + valueScale.Y - 10f) / 2f - 5f);
				valPos.Y = LayoutRect.Center.Y - (title.Y + valueScale.Y - 10f) / 2f + title.Y - 10f;

				GraphicsManager.DrawString (0, FontManager.GetFont (_titleFont), _title, titlePos, _titleColor, 0f, Vector2.Zero, Scale, SpriteEffects.None, 0f);
				GraphicsManager.DrawString (0, FontManager.GetFont (_optionFont), currentOption, valPos, color * Opacity, 0f, Vector2.Zero, Scale, SpriteEffects.None, 0f);
			}
			else {
				if (_options != null && _optionIndex < _options.Count) {
					string fullString = _title;
					string currentOption = _options [_optionIndex].ToString ();
					if (TextTransformFunc != null) {
						currentOption = TextTransformFunc (_options [_optionIndex]);
					}
					fullString = fullString + " " + currentOption;
					Vector2 measure = FontManager.GetFont (_optionFont).MeasureString (fullString) * Scale;
					// When the title is inline, it is drawn with the value as one centered string;
					// the offsets use the size already scaled.
					Vector2 pos = new Vector2 (LayoutRect.Center.X - (measure.X / 2.0f), 
						LayoutRect.Center.Y - (measure.Y / 2.0f));
					GraphicsManager.DrawString (0, FontManager.GetFont (_optionFont), fullString, pos, color, 0f, Vector2.Zero, Scale, SpriteEffects.None, 0f);
				} else {
					// Shown when there is no valid current option.
					Vector2 valMeasure = FontManager.GetFont (_optionFont).MeasureString ("NoImp");
					Vector2 valPos = new Vector2 (LayoutRect.Center.X - (valMeasure.X / 2.0f * Scale), 
						LayoutRect.Center.Y - (title.Y * 0.5f * Scale));

					GraphicsManager.DrawString (0, FontManager.GetFont (_optionFont), "NoImp", valPos, color);
				}
			}

			// The overlay goes on after the text. Then the highlighted pog is drawn when the
			// button is hovered or focused and that texture exists, otherwise the normal pog. An
			// unfocusable button gets the lock pog only if Locked is set.
			GraphicsManager.Draw (0, _overlay.Get ().Texture, overlayRect, null, (CanFocus ? Color.White : Color.Gray) * Opacity, 0f, Vector2.Zero, SpriteEffects.None, 0f);
			if (CanFocus) {
				if (IsHovered || HasFocus) {
					if (PogHighlighted != null) {
						GraphicsManager.Draw (0, PogHighlighted.Get ().Texture, menuRect, null, Color.White * Opacity, 0f, Vector2.Zero, SpriteEffects.None, 0f);
						return;
					}
				}				
				if (Pog != null) {
					GraphicsManager.Draw (0, Pog.Get ().Texture, menuRect, null, Color.White * Opacity, 0f, Vector2.Zero, SpriteEffects.None, 0f);
					return;
				}
			} else {
				if (Locked && PogLocked != null) {
					GraphicsManager.Draw (0, PogLocked.Get ().Texture, menuRect, null, Color.White * Opacity, 0f, Vector2.Zero, SpriteEffects.None, 0f);
				}
			}
		}
	}
}
