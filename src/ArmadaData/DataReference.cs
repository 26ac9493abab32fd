/*
 * A named reference to a BaseData entry: Name is the XML text, and Data looks it up in
 * DataSet.Active on first read. Its hash covers only the name.
 */
using System.Xml;
using System.Xml.Serialization;

namespace ArmadaData
{
  public class DataReference<T> : IDataHash where T : BaseData
  {
    private T _data;
    private bool _initialized;

    [XmlText]
    public string Name;

    public T Data
    {
      get
      {
        // The flag is set before the lookup, so a null name or a failed lookup stays null on every
        // later read.
        if (!_initialized)
        {
          _initialized = true;
          if (Name != null)
          {
            _data = DataSet.Active.GetData<T>(Name);
          }
        }
        return _data;
      }
    }

    public DataReference() { }

    public DataReference(T t)
    {
      this._data = t;
      this._initialized = true;
      // Name stays null when null is passed in.
      this.Name = t == null ? null : t.GetName();
    }

    public int GetDataHash()
    {
      // Name is hashed as a string, folding its UTF-8 bytes; a null name gives 0.
      return DataHashUtils.GetDataHash(Name);
    }
  }
}
