/*
 * Describes a texture by folder path and name, optionally a named region inside an atlas, and
 * loads it on demand into a RectTexture that pairs the texture with its source rectangle. _Get
 * returns the cached RectTexture while its texture and graphics device are alive, and otherwise
 * loads again through _LoadContent. _LoadContent also records the width, height and a hash of the
 * file path. The extension methods accept a null DataTexture and return null or do nothing.
 */
using System.Xml.Serialization;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

using Armada;
using ArmadaData;

namespace ArmadaData
{
  public class RectTexture {
     public Texture2D Texture;
     public Rectangle SrcRect;
  }

  public class DataTexture : IDataHash
  {
    private string filename;
    [XmlAttribute]
    public string Path;
    [XmlAttribute]
    public string Name;
    [XmlAttribute("Atlas")]
    public string _atlas;
    private int _hash;
    private RectTexture _texture;

    private int? _width;
    private int? _height;


    public DataTexture() { }

    /// <summary>
    /// Splits a full path into its directory and its file name without extension; a bare name such
    /// as whitepixel has no directory part.
    /// </summary>
    public DataTexture(string path)
    {
      this.Path = System.IO.Path.GetDirectoryName(path);
      this.Name = System.IO.Path.GetFileNameWithoutExtension(path);
    }

    public DataTexture(string path, string name, string atlas = null)
    {
      this.Path = path;
      this.Name = name;
      this._atlas = atlas;
    }

    [XmlIgnore]
    public string FilePath
    {
      get
      {
        // Joins with a forward slash, whereas _LoadContent builds its file name with Path.Combine.
        return Path + "/" + Name;
      }
    } 

    [XmlIgnore]
    public int Width
    {
      get{
        // The first read loads the texture, and an empty source rect gives a width of 0 here.
        if (!_width.HasValue)
        {
          RectTexture tex = _Get();
          // Nothing is cached when the load fails, so each later read tries to load again.
          if (tex == null) return 0;
          _width = tex.SrcRect.Width;
        }
        return _width.Value;
      }
    }

    [XmlIgnore]
    public int Height
    {
      get{
        if (!_height.HasValue)
        {
          RectTexture tex = _Get();
          if (tex == null) return 0;
          _height = tex.SrcRect.Height;
        }
        return _height.Value;
      }
    }
    
    internal RectTexture _Get(bool cache = true)
    {
      // The cache is used only while both the texture and its GraphicsDevice are undisposed;
      // otherwise the texture is loaded again.
      if (_texture != null && _texture.Texture != null && !_texture.Texture.IsDisposed &&
        !_texture.Texture.GraphicsDevice.IsDisposed)
      {
        return _texture;
      }

      return _LoadContent(cache);
    }

    internal RectTexture _LoadContent(bool cache = true)
    {
      if (Name != null)
      {
        // An empty first segment doesn't change Path.Combine's result; _hash comes from this
        // joined path, so it stays 0 until the first load.
        filename = System.IO.Path.Combine("", Path, Name);
        _hash = filename.GetHashCode();
        RectTexture tex = new RectTexture();
        // With an atlas name, only that region of the atlas texture is the source rect; otherwise
        // the whole texture is.
        if (_atlas != null){
          TextureAtlas atlas = TextureAtlas.Init(filename);
          tex.Texture = atlas.Get();
          tex.SrcRect = (atlas.GetRect(_atlas));
        } else {
          tex.Texture = TextureManager.GetTexture(filename, true);
          tex.SrcRect = new Rectangle(0, 0,tex.Texture.Width, tex.Texture.Height);
        }

        // An empty rect returns null before anything is cached or the sizes are stored.
        if (tex.SrcRect.IsEmpty) return null;
        // With cache false, the result is returned but not kept, though width and height are still
        // stored.
        if (cache)
        {
          _texture = tex;
        }
        this._width = tex.SrcRect.Width;
        this._height = tex.SrcRect.Height;
        return tex;
      }

      return null;
    }

    public override int GetHashCode()
    {
      // The same value GetDataHash returns: the joined path's string hash, set on load.
      return _hash;
    }

    public int GetDataHash()
    {
      return _hash;
    }

    /// <summary>
    /// A shared static instance, loaded lazily like any other on first Get.
    /// </summary>
    public static DataTexture WhitePixel = new DataTexture("whitepixel");

  }

  public static class DataTextureExtensions {
    public static RectTexture Get(this DataTexture data, bool cache = true)
    {
      if (data == null) return null;
      return data._Get(cache);
    }

    public static void LoadContent(this DataTexture data) {
      if (data == null) return;
      data._LoadContent(true);
    }
  }
}
