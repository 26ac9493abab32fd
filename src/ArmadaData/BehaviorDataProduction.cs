/*
 * Production behavior settings; the produced data is named by a string and looked up lazily.
 */
using System.Xml.Serialization;

namespace ArmadaData
{
  public class BehaviorDataProduction : BehaviorData
  {
    [XmlAttribute]
    public string ProductionData;
    [XmlAttribute]
    public int WaveCount = 1;
    [XmlAttribute]
    public int MaxSpawnedAtOnce;
    [XmlAttribute]
    public bool Summon;
    [XmlAttribute]
    public bool RemoveOnProduce;

    private BaseData _productionData;
    private bool _productionDataInitialized;
    /// <summary>
    /// Looks the name up in DataSet.Active only on the first call and caches the result, even null,
    /// so later changes to ProductionData or the active set are not seen.
    /// </summary>
    public BaseData GetProductionData()
    {
      if (!_productionDataInitialized)
      {
        _productionDataInitialized = true;
        this._productionData = DataSet.Active.GetAnonData(this.ProductionData);
      }
      return this._productionData;
    }

    public BehaviorDataProduction() { }
  }
}
