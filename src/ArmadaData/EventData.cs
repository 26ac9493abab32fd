/*
 * Describes one event: its type, an optional custom name, a time and a list of scopes, read from
 * XML. ToString lists only the public fields that differ from a freshly constructed EventData, and
 * the data hash covers fields and properties through DataHashUtils.
 */
using System;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using System.Reflection;

namespace ArmadaData
{
  public class EventData : IDataHash
  {
    [XmlAttribute]
    public string EventName
    {
      // Only OnNamedEvent returns the stored name, with null read as empty; any other type returns
      // its enum name, so a name set on such an event is kept but not returned.
      get
      {
        if (Type == EventType.OnNamedEvent)
        {
          return _eventName ?? "";
        }
        else
        {
          return Type.ToString();
        }
      }
      set
      {
        _eventName = value;
      }
    }

    private string _eventName = "";

    [XmlAttribute]
    public EventType Type;

    [XmlAttribute("Time")]
    public float _time;
    [XmlIgnore]
    public FInt Time
    {
      // Stored as float for XML; each read converts to FInt and each write back to float, so
      // values round-trip through float precision.
      get
      {
        return (FInt)_time;
      }
      set
      {
        _time = (float)value;
      }
    }

    [XmlElement("Scope")]
    public DataList<ScopeData> Scopes = new DataList<ScopeData>();

    public EventData() { }

    public EventData(EventType t)
    {
      this.Type = t;
    }

    public override string ToString()
    {
      string ret = "";
      // Fields are compared by their string form, so _time 2.5 prints as _time=2.5 while defaults
      // are skipped; properties such as EventName and Time aren't walked.
      foreach (FieldInfo prop in this.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
      {
        if (prop.Name == "Scopes") continue;
        object set = prop.GetValue(this);
        object def = prop.GetValue(_default);
        string setStr = (set != null) ? set.ToString() : "";
        string defStr = (def != null) ? def.ToString() : "";
        if (setStr != defStr)
        {
          if (ret != "")
          {
            ret += ", ";
          }
          ret += (prop.Name + "=" + prop.GetValue(this).ToString());
        }
      }
      return ret;
    }

    public int GetDataHash()
    {
      return DataHashUtils.GetDataHash(this, false);
    }
    /// <summary>
    /// Baseline for ToString, built with the parameterless constructor so it carries the field
    /// defaults.
    /// </summary>
    private static EventData _default = new EventData();
  }
}
