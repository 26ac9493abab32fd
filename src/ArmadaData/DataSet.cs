/*
 * Holds loaded game data: named shortcuts to common entries, balance settings, factions and decks,
 * plus two lookup tables filled by AddData. _allData maps each name to one entry across all types,
 * while types groups entries by exact runtime type and then name. GetData and GetAllData<T> read
 * the typed table, and GetAnonData reads the flat one. The static Active instance is what
 * DataReference and production lookups use, so it must be set before they resolve. Clone copies
 * both tables into new dictionaries but shares the entries themselves.
 */
using Armada;
using ArmadaData.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArmadaData {
  public class DataSet : ICloneable {
    public static DataSet Active;
    public BalanceData BalanceData;

    public StructureData FarmData;
    public StructureData GristmillData;    
    public StructureData CampfireData;
    public StructureData CabinData;
    public MineralData CampsiteData;
    public MineralData WindmillData;
    public MineralData FarmlandData;

    public ActorData PigData;
    
    public StatusEffectData Stim;
    public StatusEffectData Daze;
    public StatusEffectData Poisoned;
    public StatusEffectData Healing;
    public StatusEffectData FlyingVision;

    public StatusEffectData Blinded;
    public StatusEffectData Revealed;

    public StatusEffectData Burning;
    public StatusEffectData Freezing;
    public StatusEffectData Aflame;

    // factions
    public FactionData NeutralFaction;
    public FactionData[] Factions = new FactionData[4];
    public List<DeckData> StandardDecks = new List<DeckData>();

    public DeckData DefaultDeck
    {
      // Finds the deck whose DisplayName is exactly "default_1", the first one if several match,
      // or null if none does.
      get { return StandardDecks.Find(a => a.DisplayName == "default_1"); }
    }
    
    public static void SetActive(DataSet d)
    {
      Active = d;
    }

    public object Clone()
    {
      // MemberwiseClone shares every field, so both lookup tables are rebuilt below, letting the
      // clone add or replace entries without touching the original; BaseData entries, BalanceData
      // and the deck list stay shared.
      DataSet ds = this.MemberwiseClone() as DataSet;
      ds.types = new Dictionary<Type, Dictionary<String, BaseData>>();
      ds._allData = new SerializableDictionary<string, BaseData>();
      foreach (KeyValuePair<Type, Dictionary<String, BaseData>> pair in this.types)
      {
        Dictionary<string, BaseData> subDict = new Dictionary<string, BaseData>();
        ds.types.Add(pair.Key, subDict);
        foreach (KeyValuePair<String, BaseData> subPair in pair.Value)
        {
          subDict.Add(subPair.Key, subPair.Value);
        }
      }
      foreach (KeyValuePair<String, BaseData> pair in _allData)
      {
        ds._allData.Add(pair.Key, pair.Value);
      }
      
      // Array Clone is shallow: a new array holding the same four FactionData references, so
      // reassigning a slot in the clone leaves the original alone.
      ds.Factions = this.Factions.Clone() as FactionData[];
      return ds;
    }

    /// <summary>
    /// Names are lowercased, and only the exact type T is searched, so an entry stored under a
    /// subclass type isn't found through a base T. Returns null when the type or name is missing; a
    /// null name throws from ToLower.
    /// </summary>
    public T GetData<T>(string name) where T : BaseData
    {
      BaseData d;
      Dictionary<String, BaseData> sub;
      if (types.TryGetValue(typeof(T), out sub) && types[typeof(T)].TryGetValue(name.ToLower(), out d) && d is T)
      {
        return d as T;
      }

      return default(T);
    }

    /// <summary>
    /// Throws KeyNotFoundException when nothing of exactly type T was added, unlike GetData, which
    /// returns null.
    /// </summary>
    public List<T> GetAllData<T>() where T : BaseData
    {
      return types[typeof(T)].Values.Cast<T>().ToList<T>();
    }

    /// <summary>
    /// Calls LoadPostContent on each entry of exactly this type; an unknown type does nothing.
    /// </summary>
    public void LoadClassContent(ContentManager content, Type type)
    {
      if (types.ContainsKey(type))
      {
        foreach (BaseData d in types[type].Values)
        {
          d.LoadPostContent(content);
        }
      }
    }

    public SerializableDictionary<string, BaseData> GetAllData()
    {
      return _allData;
    }

    /// <summary>
    /// Searches the flat table across all types, so the caller gets a BaseData and must cast; a
    /// missing name logs an error unless logError is false, and returns null.
    /// </summary>
    public BaseData GetAnonData(string name, bool logError = true)
    {
      BaseData data;
      if (_allData.TryGetValue(BaseData.SanitizeName(name), out data))
      {
        return data;
      }
      if (logError)
      {
        ArmadaDebug.DebugTools.Write("Error: BaseData.GetAnonData('{0}') was not found.", name, ArmadaDebug.DebugTools.Categories.Initialization, ArmadaDebug.DebugTools.Importance.ERROR);
      }
      return null;
    }
    
    public void DumpAllData()
    {
      // Both tables are emptied; the shortcut fields, Factions and StandardDecks keep their
      // values.
      _allData.Clear();
      types.Clear();
    }

    /// <summary>
    /// The new entry is filed under the old entry's name even if newData.GetName() differs, and
    /// under newData's own type, which may not be the old one.
    /// </summary>
    public void ReplaceData(BaseData oldData, BaseData newData)
    {
      // Both the flat name table and the per-type table are updated.
      _allData[oldData.GetName()] = newData;
      Dictionary<String, BaseData> oldSub;
      if (types.TryGetValue(oldData.GetType(), out oldSub))
      {
        oldSub.Remove(oldData.GetName());
      }
      if (!types.ContainsKey(newData.GetType()))
      {
        types.Add(newData.GetType(), new Dictionary<String, BaseData>());
      }
      types[newData.GetType()][oldData.GetName()] = newData;
    }
    
    /// <summary>
    /// The first entry added under a name wins in _allData: a duplicate only logs a verbose
    /// warning. An entry with the same name but another type is still added to its own type's
    /// table, so GetData finds it while GetAnonData returns the first.
    /// </summary>
    public void AddData(BaseData d)
    {
      string name = d.GetName();
      Type type = d.GetType();

      if (!_allData.ContainsKey(name))
      {
        _allData.Add(name, d);
      }
      else
      {
        ArmadaDebug.DebugTools.Write("Warning: BaseData.LoadContent() type={0}, _name={1}, already-exists={2}, already-exists-and-isnt-me={3}", type.Name, name, _allData.ContainsKey(name), _allData[name].Equals(this) != true, ArmadaDebug.DebugTools.Categories.Initialization, ArmadaDebug.DebugTools.Importance.VERBOSE);
      }

      if (!types.ContainsKey(type))
      {
        types.Add(type, new Dictionary<String, BaseData>());
      }

      Dictionary<String, BaseData> subDic = types[type];
      if (!subDic.ContainsKey(name))
      {
        types[type].Add(name, d);
      }
    }

    public void ResetModInfo()
    {
      // Puts back a fresh ModInfo(true), the same value the field starts with.
      _modInfo = new ModInfo(true);
    }

    public void SetModInfo(ModInfo modInfo)
    {
      _modInfo = modInfo;
    }

    public ModInfo GetModInfo()
    {
      return _modInfo;
    }

    public string GetModPath()
    {
      // Reads through _modInfo, so it throws if SetModInfo was given null.
      return this._modInfo.ModPath;
    }

    private ModInfo _modInfo = new ModInfo(true);
    private string ModPath = "";
    /// <summary>
    /// Outer key is the entry's exact runtime type from GetType, inner key its name.
    /// </summary>
    private Dictionary<Type, Dictionary<String, BaseData>> types = new Dictionary<Type, Dictionary<string, BaseData>>();
    private SerializableDictionary<string, BaseData> _allData = new SerializableDictionary<string, BaseData>();

  }
}
