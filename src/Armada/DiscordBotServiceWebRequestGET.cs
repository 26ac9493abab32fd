/*
 * Base for bot service GET requests. HTTPGET appends any key/value arguments to the request URL,
 * fetches the body as a string, and strips newlines and tabs before handing it back for JSON
 * parsing.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Armada
{
  /// <summary>
  /// Generic lightweight multi-purpose singleton HTTPS GET webrequest object.
  /// </summary>
  public abstract class DiscordBotServiceWebRequestGET<T> : DiscordBotServiceWebRequest<T> where T : DiscordBotServiceWebRequestGET<T>, new()
  {
    #region Construction

    protected DiscordBotServiceWebRequestGET(string methodName) : base(methodName)
    {
    }

    #endregion

    #region Protected Static API
    protected async Task<string> HTTPGET(IList<KeyValuePair<string, string>> arguments)
    {
      HttpClient client = new HttpClient();
      // GetStringAsync throws for a non-success status, so failures reach the caller as exceptions
      // rather than as an empty string.
      string result = await client.GetStringAsync(BuildGETCommandString(arguments));

      // Removes these characters everywhere in the body, including inside any JSON string values.
      return result.Replace("\n", "").Replace("\t", "");
    }
    #endregion
  }
}
