/*
 * Central store for textures and input hint graphics. LoadContent must run first: it sets the
 * shared graphics device, disposes and empties the texture cache, builds the built-in one-pixel
 * and placeholder textures, and fills the terrain mask rectangles from an atlas. GetTexture loads
 * files through LoadTexture and caches them under the hash of their path, and a file that cannot
 * be loaded yields a generated fuchsia texture. The button hint helpers read the active options to
 * pick gamepad images, keyboard or mouse backgrounds and labels, and GetButtonHintTextures
 * combines them into a list of layers for one game action.
 */
using ArmadaData.Entities;
using ArmadaDebug;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Armada;

namespace ArmadaData
{
    #region Texture Manager
    public class TextureManager
    {
        /// <summary>
        /// Null until LoadContent or ReLoadContent runs. LoadTexture passes it to the filesystem
        /// loader and to CreateMissingTexture, so no texture can be loaded before then.
        /// </summary>
        public static GraphicsDevice Graphics;
        private static ContentManager _content;
        /// <summary>
        /// Built in code by LoadContent rather than read from disk, so they exist even when no
        /// texture files can be found.
        /// </summary>
        public static Texture2D SimpleTexture { get; private set; }
        public static Texture2D MissingTexture { get; private set; }

        public static DataTexture KbmButtonTex { get; private set; }
        public static DataTexture KbmButtonTexLarge { get; private set; }
        public static DataTexture MetalBackground { get; private set; }

        /// <summary>
        /// Five layers spaced 0.01 apart, with decal the lowest value and unit the highest.
        /// </summary>
        public const float SPRITE_ELEVATION_DECAL     = 0.01f;
        public const float SPRITE_ELEVATION_TERRITORY = 0.02f;
        public const float SPRITE_ELEVATION_SHADOW    = 0.03f;
        public const float SPRITE_ELEVATION_HUD       = 0.04f;
        public const float SPRITE_ELEVATION_UNIT      = 0.05f;

        /// <summary>
        /// Set by LoadContent; every entry of TerrainMaskRects is a rectangle inside this atlas.
        /// </summary>
        public static TextureAtlas TerrainMaskAtlas;
        /// <summary>
        /// One slot per SlopeData.SlopeType, plus one extra slot at index Invalid that holds the
        /// "invalid" mask, so an out-of-range material still has a rectangle.
        /// </summary>
        public static Rectangle[] TerrainMaskRects = new Rectangle[(int)SlopeData.SlopeType.Invalid + 1];

        public static void LoadContent(ContentManager content, GraphicsDevice graphics)
        {
            Graphics = graphics;
            _content = content;

            // Release all textures before the reload
            foreach (Texture2D tex in _textures.Values)
            {
                tex.Dispose();
            }
            // After disposal the cache must be emptied so that GetTexture reloads these paths
            // instead of returning disposed textures. Any caller still holding one of the old
            // references now holds a disposed texture.
            _textures.Clear();
            SimpleTexture = new Texture2D(graphics, 1, 1, false, SurfaceFormat.Color);
            // A single pixel with every bit set, which in Color format is opaque white.
            uint[] data = new uint[1] { uint.MaxValue };
            SimpleTexture.SetData(data, 0, SimpleTexture.Width * SimpleTexture.Height);
            SimpleTexture.Name = "TextureManager.SimpleTexture";

            MissingTexture = new Texture2D(graphics, 2, 2, false, SurfaceFormat.Color);
            // Filled in row order, so in the 2x2 texture the left column holds the nonzero value
            // and the right column is zero. GetTexture(int) returns this texture for unknown
            // hashes; a failed file load gets the 64x64 texture from CreateMissingTexture instead.
            uint[] missingData = new uint[4] { 0x00FF00FF, 0, 0x00FF00FF, 0 };
            MissingTexture.SetData(missingData, 0, MissingTexture.Width * MissingTexture.Height);
            MissingTexture.Name = "TextureManager.MissingTexture";

            // Created again on every LoadContent. The keyboard and mouse background helpers return
            // these same instances rather than new ones.
            MetalBackground = new DataTexture("ui/menus/buttonhint_metalbg");
            KbmButtonTex = new DataTexture("ui/menus/buttonhint_keyboard_sm");
            KbmButtonTexLarge = new DataTexture("ui/menus/buttonhint_keyboard_lg");

            TerrainMaskAtlas = TextureAtlas.Init("atlas/rampmasks");
            // Each slope type gets its own slot. Diagonal slope types take the _neg masks and
            // corner types the _pos masks.
            TerrainMaskRects[(int)SlopeData.SlopeType.Flat] = TerrainMaskAtlas.GetRect("rampmask_fill");
            // The N and S mask names are deliberately swapped here: South takes "rampmask_n" and
            // North takes "rampmask_s". E and W are not swapped. Check the atlas art before
            // "correcting" this.
            TerrainMaskRects[(int)SlopeData.SlopeType.South] = TerrainMaskAtlas.GetRect("rampmask_n");
            TerrainMaskRects[(int)SlopeData.SlopeType.East] = TerrainMaskAtlas.GetRect("rampmask_e");
            TerrainMaskRects[(int)SlopeData.SlopeType.North] = TerrainMaskAtlas.GetRect("rampmask_s");
            TerrainMaskRects[(int)SlopeData.SlopeType.West] = TerrainMaskAtlas.GetRect("rampmask_w");
            TerrainMaskRects[(int)SlopeData.SlopeType.NorthEast] = TerrainMaskAtlas.GetRect("rampmask_ne_neg");
            TerrainMaskRects[(int)SlopeData.SlopeType.SouthEast] = TerrainMaskAtlas.GetRect("rampmask_se_neg");
            TerrainMaskRects[(int)SlopeData.SlopeType.SouthWest] = TerrainMaskAtlas.GetRect("rampmask_sw_neg");
            TerrainMaskRects[(int)SlopeData.SlopeType.NorthWest] = TerrainMaskAtlas.GetRect("rampmask_nw_neg");
            TerrainMaskRects[(int)SlopeData.SlopeType.NorthEastCorner] = TerrainMaskAtlas.GetRect("rampmask_ne_pos");
            TerrainMaskRects[(int)SlopeData.SlopeType.SouthEastCorner] = TerrainMaskAtlas.GetRect("rampmask_se_pos");
            TerrainMaskRects[(int)SlopeData.SlopeType.SouthWestCorner] = TerrainMaskAtlas.GetRect("rampmask_sw_pos");
            TerrainMaskRects[(int)SlopeData.SlopeType.NorthWestCorner] = TerrainMaskAtlas.GetRect("rampmask_nw_pos");
            // Filled last, in the extra slot described above.
            TerrainMaskRects[(int)SlopeData.SlopeType.Invalid] = TerrainMaskAtlas.GetRect("invalid");
        }

        /// <summary>
        /// Unlike LoadContent, this keeps SimpleTexture, MissingTexture, the button backgrounds and
        /// the terrain masks. It only switches to the new device and content manager and empties
        /// the cache, so later GetTexture calls load again.
        /// </summary>
        public static void ReLoadContent(ContentManager content, GraphicsDevice graphics)
        {
            Graphics = graphics;
            _content = content;

            // The cache is emptied before the reload. Textures are not disposed: data sets that
            // still hold them would reload them while drawing on a worker thread, which waits on
            // the UI thread that waits on the draw.
            if (_textures != null)
            {
                _textures.Clear();
            }
        }

        /// <summary>
        /// Picks the PS4 or Xbox pack from the active options, then the image within that pack, and
        /// returns a new DataTexture on every call.
        /// </summary>
        public static DataTexture GetGamepadButtonImage(Buttons? button)
        {
            string pack;
            if (OptionsData.Active.Other.UsePS4Buttons)
                pack = "ui/buttons_ps4";
            else
                pack = "ui/buttons_xbox";
            // A null button yields the empty "button_none" image rather than failing.
            if (!button.HasValue)
                return new DataTexture(pack, "button_none");
            switch (button.Value)
            {
                case Buttons.A:
                    return new DataTexture(pack, "button_green");
                case Buttons.B:
                    return new DataTexture(pack, "button_red");
                case Buttons.X:
                    return new DataTexture(pack, "button_blue");
                case Buttons.Y:
                    return new DataTexture(pack, "button_yellow");
                case Buttons.Start:
                    return new DataTexture(pack, "btn_start");
                case Buttons.Back:
                    return new DataTexture(pack, "btn_back");
                case Buttons.LeftTrigger:
                    return new DataTexture(pack, "triggerl");
                case Buttons.RightTrigger:
                    return new DataTexture(pack, "triggerr");
                case Buttons.LeftShoulder:
                    return new DataTexture(pack, "bumperl");
                case Buttons.RightShoulder:
                    return new DataTexture(pack, "bumperr");
                case Buttons.DPadDown:
                    return new DataTexture(pack, "dpad_d");
                case Buttons.DPadUp:
                    return new DataTexture(pack, "dpad_u");
                case Buttons.DPadLeft:
                    return new DataTexture(pack, "dpad_l");
                case Buttons.DPadRight:
                    return new DataTexture(pack, "dpad_r");
                case Buttons.LeftStick:
                    return new DataTexture(pack, "thumbstickl_click");
                case Buttons.RightStick:
                    return new DataTexture(pack, "thumbstickr_click");
                // All four directions of one stick share a single image, so the hint cannot show
                // which direction is meant.
                case Buttons.LeftThumbstickDown:
                case Buttons.LeftThumbstickLeft:
                case Buttons.LeftThumbstickRight:
                case Buttons.LeftThumbstickUp:
                    return new DataTexture(pack, "thumbstickl_move");
                case Buttons.RightThumbstickDown:
                case Buttons.RightThumbstickLeft:
                case Buttons.RightThumbstickRight:
                case Buttons.RightThumbstickUp:
                    return new DataTexture(pack, "thumbstickr_move");
            }
            // Any button not listed above, for example a stick direction outside these cases, also
            // gets "button_none".
            return new DataTexture(pack, "button_none");
        }

        public static DataTexture GetLocalizedLogo()
        {
            string tex;
            // Two language codes lead to each Chinese logo. Every other language, including one in
            // a different letter case, gets the default logo.
            string preferred = Localization.GetPrimaryLanguage();
            if (preferred.Equals("chinese_simp") || preferred.Equals("wg_chinese_simp"))
                tex = "ui/leadtofire/logo_chinese_simp";
            else if (preferred.Equals("chinese_trad") || preferred.Equals("wg_chinese_trad"))
                tex = "ui/leadtofire/logo_chinese_trad";
            else
                tex = "ui/leadtofire/logo";
            return new DataTexture(tex);
        }

        /// <summary>
        /// Translates the gamepad button into a key first. For example, Buttons.A with no altKey
        /// becomes Keys.Space and gets the large background. Buttons.Start with no altKey becomes
        /// Keys.None and gets MetalBackground.
        /// </summary>
        public static DataTexture GetKeyboardButtonBg(Buttons button, Keys? altKey)
        {
            Keys k = GetKeyboardKeyFromButton(button, altKey);

            switch(k)
            {
                case Keys.None:
                    return MetalBackground;
                case Keys.Space:
                case Keys.Escape:
                case Keys.Enter:
                case Keys.LeftControl:
                case Keys.LeftAlt:
                    return KbmButtonTexLarge;
                default:
                    return KbmButtonTex;
            }
        }
        /// <summary>
        /// Takes the key directly and treats more keys as wide than the Buttons overload does: Tab,
        /// CapsLock, Delete, both Windows keys and the right-hand modifiers also get the large
        /// background.
        /// </summary>
        public static DataTexture GetKeyboardButtonBg(Keys key)
        {
            switch (key)
            {
                case Keys.None:
                    return MetalBackground;
                case Keys.Tab:
                case Keys.Space:
                case Keys.Escape:
                case Keys.Enter:
                case Keys.CapsLock:
                case Keys.Delete:
                case Keys.LeftWindows:
                case Keys.RightWindows:
                case Keys.LeftControl:
                case Keys.RightControl:
                case Keys.LeftShift:
                case Keys.RightShift:
                case Keys.LeftAlt:
                case Keys.RightAlt:
                    return KbmButtonTexLarge;
                default:
                    return KbmButtonTex;
            }
        }
        /// <summary>
        /// The three main buttons get their own images. Scroll, the extra buttons and anything else
        /// fall back to the large key background, and GetMouseLabel supplies their text.
        /// </summary>
        public static DataTexture GetMouseButtonBg(Bindings.MouseInput button)
        {
            switch (button)
            {
                case Bindings.MouseInput.LeftButton:
                    return new DataTexture("ui/buttons/lmb");
                case Bindings.MouseInput.RightButton:
                    return new DataTexture("ui/buttons/rmb");
                case Bindings.MouseInput.MiddleButton:
                    return new DataTexture("ui/buttons/mmb");
                default:
                    return KbmButtonTexLarge;
            }
        }
        /// <summary>
        /// A supplied altKey always wins. Otherwise a fixed set of buttons map to keys, for example
        /// LeftShoulder to Q and DPadRight to OemPeriod.
        /// </summary>
        public static Keys GetKeyboardKeyFromButton(Buttons b, Keys? altKey)
        {
            if (altKey.HasValue)
                return altKey.Value;
            switch(b)
            {
                case Buttons.A:
                    return Keys.Space;
                case Buttons.B:
                    return Keys.Escape;
                case Buttons.X:
                    return Keys.X;
                case Buttons.Y:
                    return Keys.Z;
                case Buttons.LeftShoulder:
                    return Keys.Q;
                case Buttons.RightShoulder:
                    return Keys.E;
                case Buttons.Back:
                    return Keys.Tab;
                case Buttons.DPadLeft:
                    return Keys.OemComma;
                case Buttons.DPadRight:
                    return Keys.OemPeriod;
                default:
                    // A value in altKey has already returned above, so every unmapped button gives
                    // Keys.None here, which GetKeyboardButtonBg turns into MetalBackground and
                    // GetKeyLabel into an empty label.
                    return altKey ?? Keys.None;
            }
        }
        /// <summary>
        /// Start and Back allow the metal background only when Xbox images are in use. The d-pad,
        /// stick clicks, shoulders and triggers never allow it, and every other button does.
        /// </summary>
        public static bool CanHaveMetalBackground(Buttons b)
        {
            switch(b)
            {
                case Buttons.Start:
                case Buttons.Back:
                    return !OptionsData.Active.Other.UsePS4Buttons;
                case Buttons.DPadUp:
                case Buttons.DPadDown:
                case Buttons.DPadLeft:
                case Buttons.DPadRight:
                case Buttons.LeftStick:
                case Buttons.RightStick:
                case Buttons.LeftShoulder:
                case Buttons.RightShoulder:
                case Buttons.LeftTrigger:
                case Buttons.RightTrigger:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Keys.None gets no text. Escape and the modifier keys get short localized names, with
        /// Control and Alt sharing one name per side pair while the two Shift keys stay distinct.
        /// Every other key is passed straight to Localization.
        /// </summary>
        public static string GetKeyLabel(Keys key)
        {
            switch (key)
            {
                case Keys.None:
                    return string.Empty;
                case Keys.Escape:
                    return Localization.Get(LocString.ButtonHint_ShortName_Escape);
                case Keys.LeftControl:
                case Keys.RightControl:
                    return Localization.Get(LocString.ButtonHint_ShortName_Control);
                case Keys.LeftAlt:
                case Keys.RightAlt:
                    return Localization.Get(LocString.ButtonHint_ShortName_Alt);
                case Keys.LeftShift:
                    return Localization.Get(LocString.ButtonHint_ShortName_LeftShift);
                case Keys.RightShift:
                    return Localization.Get(LocString.ButtonHint_ShortName_RightShift);
                default:
                    return Localization.Get(key);
            }
        }
        /// <summary>
        /// The three main buttons return empty text because GetMouseButtonBg already gives them
        /// their own images. Both scroll directions share one label.
        /// </summary>
        public static string GetMouseLabel(Bindings.MouseInput mouse)
        {
            switch (mouse)
            {
                case Bindings.MouseInput.LeftButton:
                    return string.Empty;
                case Bindings.MouseInput.RightButton:
                    return string.Empty;
                case Bindings.MouseInput.MiddleButton:
                    return string.Empty;
                case Bindings.MouseInput.ScrollDown:
                case Bindings.MouseInput.ScrollUp:
                    return Localization.Get(LocString.ButtonHint_ShortName_Scroll);
                case Bindings.MouseInput.XButton1:
                    return Localization.Get(LocString.ButtonHint_ShortName_Mouse1);
                case Bindings.MouseInput.XButton2:
                    return Localization.Get(LocString.ButtonHint_ShortName_Mouse2);
                default:
                    return Localization.Get(mouse);
            }
        }

        /// <summary>
        /// Each tuple is one hint glyph: an optional metal backing layer (null when unused), the
        /// button image, and a text label (null for gamepad). The method returns false only in
        /// keyboard mode when the action has neither a key nor a mouse binding. An unbound gamepad
        /// action returns true with an empty list.
        /// </summary>
        public static bool GetButtonHintTextures(Bindings.GameActions gameAction, UIControlMode controlMode, out List<Tuple<DataTexture, DataTexture, string>> buttons)
        {
            buttons = new DataList<Tuple<DataTexture, DataTexture, string>>();
            if (controlMode == UIControlMode.Gamepad)
            {
                Buttons b;
                // On a gamepad, at most one glyph is produced; when the action has no gamepad
                // binding, the method returns true with the list left empty.
                if (OptionsData.Active.Bindings.Gamepad.TryGetValue(gameAction, out b))
                {
                    bool useMetal = false;
                    // Face buttons always get the metal backing, and Back gets it only with Xbox
                    // images. Each call creates a new backing texture rather than reusing
                    // MetalBackground.
                    useMetal |= b == Buttons.A || b == Buttons.B || b == Buttons.X || b == Buttons.Y;
                    if(!OptionsData.Active.Other.UsePS4Buttons)
                        useMetal |= b == Buttons.Back;
                    buttons.Add(new Tuple<DataTexture, DataTexture, string>(
                        useMetal ?
                        new DataTexture("ui/menus/buttonhint_metalbg") : null,
                        GetGamepadButtonImage(b),
                        null));
                }
                else
                    return true;
            }
            else
            {
                Keys k;
                Bindings.MouseInput m;
                if (OptionsData.Active.Bindings.Keyboard.TryGetValue(gameAction, out k))
                {
                    // MoveUp stands for the whole movement cluster, so its hint shows all four
                    // movement keys rather than just one.
                    if (gameAction == Bindings.GameActions.MoveUp)
                    {
                        Keys left, right, down;
                        // If any of the other three movement actions has no key, nothing is added
                        // and the method still returns true with an empty list.
                        if (OptionsData.Active.Bindings.Keyboard.TryGetValue(Bindings.GameActions.MoveLeft, out left) && OptionsData.Active.Bindings.Keyboard.TryGetValue(Bindings.GameActions.MoveRight, out right) && OptionsData.Active.Bindings.Keyboard.TryGetValue(Bindings.GameActions.MoveDown, out down))
                        {
                            // Glyphs are added in the order up, left, down, right. With default
                            // WASD bindings that gives W, A, S, D.
                            buttons.Add(new Tuple<DataTexture, DataTexture, string>(
                                null,
                                TextureManager.GetKeyboardButtonBg(k),
                                TextureManager.GetKeyLabel(k)
                            ));
                            buttons.Add(new Tuple<DataTexture, DataTexture, string>(
                                null,
                                TextureManager.GetKeyboardButtonBg(left),
                                TextureManager.GetKeyLabel(left)
                            ));
                            buttons.Add(new Tuple<DataTexture, DataTexture, string>(
                                null,
                                TextureManager.GetKeyboardButtonBg(down),
                                TextureManager.GetKeyLabel(down)
                            ));
                            buttons.Add(new Tuple<DataTexture, DataTexture, string>(
                                null,
                                TextureManager.GetKeyboardButtonBg(right),
                                TextureManager.GetKeyLabel(right)
                            ));
                        }
                    }
                    else
                    {
                        buttons.Add(new Tuple<DataTexture, DataTexture, string>(
                            null,
                            TextureManager.GetKeyboardButtonBg(k),
                            TextureManager.GetKeyLabel(k)
                        ));
                    }
                }
                else if (OptionsData.Active.Bindings.Mouse.TryGetValue(gameAction, out m))
                {
                    // Mouse bindings are consulted only when the action has no keyboard binding,
                    // so a key always takes precedence.
                    buttons.Add(new Tuple<DataTexture, DataTexture, string>(
                            null,
                            TextureManager.GetMouseButtonBg(m),
                            TextureManager.GetMouseLabel(m)
                        ));
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Every pixel is set to Color.Fuchsia, so the result stands out on screen wherever it is
        /// drawn. Each call creates a new texture of the requested size.
        /// </summary>
        public static Texture2D CreateMissingTexture(GraphicsDevice graphics, int w, int h)
        {
            Texture2D missing = new Texture2D(graphics, w, h, false, SurfaceFormat.Color);
            Color[] pixels = new Color[w * h];
            missing.GetData(pixels);
            for (int i = 0; i < pixels.Length; ++i)
                pixels[i] = Color.Fuchsia;
            missing.SetData(pixels);
            return missing;
        }

        /// <summary>
        /// For "units/tank.png", the directory "units" and the bare name "tank" go to the
        /// filesystem loader, and the texture is named after the original path.
        /// </summary>
        public static Texture2D LoadTexture( string pathFromTextureRoot )
        {
            // Strip file extension from path to find out name
            string dirpath = Path.GetDirectoryName(pathFromTextureRoot);
            string filename = Path.GetFileNameWithoutExtension(pathFromTextureRoot);

            DebugTools.Write("Loading Texture: {0}", filename, DebugTools.Categories.Initialization, DebugTools.Importance.VERBOSE);
            Texture2D tex = Filesystem.LoadTexture( Graphics, dirpath, filename );

            if (tex == null)
            {
                // Missing texture - generating placeholder

                tex = CreateMissingTexture(Graphics, 64, 64);

                string fullpath = Path.Combine("textures", pathFromTextureRoot);
                fullpath = "(MISSING)" + fullpath;
                tex.Name = fullpath;

                return tex;
            }

            tex.Name = pathFromTextureRoot;

            return tex;
        }

        /// <summary>
        /// Keyed by the hash of the path string passed to GetTexture(string). Two paths with equal
        /// hashes share one entry, and the first texture stored under that hash is returned for
        /// both.
        /// </summary>
        private static Dictionary<int, Texture2D> _textures = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Never loads anything; it only returns what GetTexture(string) has already cached under
        /// this hash.
        /// </summary>
        public static Texture2D GetTexture(int hash)
        {
            if (_textures.ContainsKey(hash))
                return _textures[hash];

            return MissingTexture;
        }

        public static Texture2D GetTexture(string fullPath, bool cache = true)
        {
            // The hash is computed on the path exactly as given. A different spelling of the same
            // file, such as a different letter case or separator, produces a separate entry and a
            // second load.
            int hash = fullPath.GetHashCode();
            if (_textures.ContainsKey(hash))
                return _textures[hash];

            Texture2D tex = LoadTexture(fullPath);           
            // With cache false the texture is still returned, but nothing is stored, so the next
            // call loads it again. An entry that is already cached is returned regardless of this
            // flag.
            if( cache == true )
                _textures[hash] = tex;
            return tex;
        }

        public static void ReloadTextures()
        {

        }

        /// <summary>
        /// Walks the directory under every mod directory and loads each file into the cache. Any
        /// exception stops the whole walk; textures loaded before the failure stay cached.
        /// </summary>
        public static void PreloadTextureDirectory(string relativePath)
        {
            try
            {
                PreloadTexturesRecursive(relativePath, "");
            }
            catch (Exception)
            {
                DebugTools.Write("Warning: Texture preload of directory '{0}' failed. Does the directory still exist?", relativePath, DebugTools.Categories.None, DebugTools.Importance.WARNING);
            }
        }
        /// <summary>
        /// relativePath is the path so far and dir the next folder beneath it. Each recursive call
        /// walks all mod directories again, so a subfolder found in one mod is also looked up in
        /// every other mod.
        /// </summary>
        private static void PreloadTexturesRecursive(string relativePath, string dir)
        {
            foreach (string modDirectory in OptionsData.Active.Other.ModDirectories)
            {
                string maskPath = Path.Combine(relativePath, dir);
                string fullPath = Path.Combine(modDirectory, "textures", maskPath);

                // Directory.GetDirectories throws when the folder does not exist under one mod
                // directory. The exception reaches the catch in PreloadTextureDirectory.
                string[] dirs = Directory.GetDirectories(fullPath);
                string[] files = Directory.GetFiles(fullPath);

                foreach (string subdir in dirs)
                {
                    PreloadTexturesRecursive(maskPath, Path.GetFileName(subdir));
                }
                foreach (string file in files)
                {
                    // Files are requested by their path relative to the texture root, so a file
                    // name already cached, for example from an earlier mod directory, is not
                    // loaded again.
                    TextureManager.GetTexture(Path.Combine(maskPath, Path.GetFileName(file)));
                }
            }
        }
    }
    #endregion
}
