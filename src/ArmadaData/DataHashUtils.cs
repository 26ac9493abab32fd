/*
 * Builds an FNV-1a style 32-bit hash of data objects: start from the FNV offset basis, then for
 * each input XOR it in and multiply by the FNV prime p. Value types feed their GetHashCode,
 * strings feed each UTF-8 byte, and IDataHash members feed their own GetDataHash; any other member
 * is reported as an error and skipped. An object that is neither a value type nor a string has its
 * public instance fields hashed first and then its public instance properties.
 */
using System.Reflection;
using System.Text;

namespace ArmadaData
{
  public class DataHashUtils
  {
    private const int p = 16777619;

    /// <summary>
    /// Returns 0 for null. A value type or string is hashed directly and returned; otherwise
    /// fields, then properties, are folded in, and each step depends on the hash so far.
    /// </summary>
    public static int GetDataHash(object o, bool recurse = true)
    {
      if (o == null)
      {
        return 0;
      }

      // The unchecked cast reinterprets the unsigned basis as a negative int bit pattern instead
      // of failing to compile as an out-of-range constant.
      int hash = unchecked((int)2166136261);
      // With recurse true, an IDataHash object is hashed through its own GetDataHash here, but
      // GetValueHash still returns false, so the field walk below runs as well.
      if (GetValueHash(ref hash, o, recurse))
      {
        return hash;
      }

      FieldInfo[] fields = o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
      foreach (FieldInfo prop in fields)
      {
        object val = prop.GetValue(o);
        // A null value leaves the hash unchanged and counts as success.
        if (!GetValueDataHash(ref hash, val))
        {
          PrintHashError(o, prop.Name);
        }
        ArmadaDebug.DebugTools.Write("   Prop: {0} | {1}", prop.Name, hash, ArmadaDebug.DebugTools.Categories.Initialization,
          ArmadaDebug.DebugTools.Importance.VERBOSE);
      }

      PropertyInfo[] props = o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
      foreach (PropertyInfo prop in props)
      {
        ParameterInfo[] indexParameters = prop.GetIndexParameters();
        // For an indexer, each index parameter's own position (0, 1, ...) is passed as the index
        // argument, so a one-parameter indexer is read only at index 0.
        if (indexParameters.Length > 0)
        {
          foreach (ParameterInfo i in indexParameters)
          {
            object val = prop.GetValue(o, new object[] { i.Position });
            if (!GetValueDataHash(ref hash, val))
            {
              PrintHashError(o, prop.Name);
            }
          }
        }
        else
        {
          object val = prop.GetValue(o, null);
          if (!GetValueDataHash(ref hash, val))
          {
            PrintHashError(o, prop.Name);
          }
        }
        ArmadaDebug.DebugTools.Write("   Prop: {0} | {1}", prop.Name, hash, ArmadaDebug.DebugTools.Categories.Initialization,
          ArmadaDebug.DebugTools.Importance.VERBOSE);
      }

      return hash;
    }

    private static void PrintHashError(object o, string fieldName)
    {
      ArmadaDebug.DebugTools.Write("{0} in {1} is not datahash, string, or value type.", fieldName, o.GetType().Name, ArmadaDebug.DebugTools.Categories.None, ArmadaDebug.DebugTools.Importance.ERROR);
    }

    private static bool GetValueDataHash(ref int hash, object value)
    {
      if (value != null)
      {
        if (value is IDataHash)
        {
          IDataHash dataHashVal = value as IDataHash;
          // An IDataHash value is folded in with one XOR-multiply of its whole data hash.
          hash = (hash ^ dataHashVal.GetDataHash()) * p;
        }
        else
        {
          if (!GetValueHash(ref hash, value, true))
          {
            return false;
          }
        }
      }
      return true;
    }

    private static bool GetValueHash(ref int hash, object value, bool recurse)
    {
      if (value.GetType().IsValueType)
      {
        // Value types use GetHashCode, e.g. an int 5 gives hash = (hash ^ 5) * p.
        hash = (hash ^ value.GetHashCode()) * p;
        return true;
      }
      else if (value is string)
      {
        System.Text.Encoding enc = System.Text.Encoding.UTF8;
        // Each UTF-8 byte is a separate round, so "ab" gives ((basis ^ 97) * p ^ 98) * p.
        byte[] bytes = enc.GetBytes(value as string);
        foreach (byte b in bytes)
        {
          hash = (hash ^ b) * p;
        }
        return true;
      }
      else if (value is IDataHash && recurse)
      {
        IDataHash dataHashVal = value as IDataHash;
        if (dataHashVal != null)
        {
          hash = (hash ^ dataHashVal.GetDataHash()) * p;
        }
      }
      return false;
    }
  }
}
