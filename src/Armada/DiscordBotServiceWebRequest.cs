using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Armada
{
  /// <summary>
  /// Generic lightweight multi-purpose singleton GET and POST HTTP/S webrequest object.
  /// </summary>
  /// Usage: Subclass this class and implement the methodName parameter for the API you're trying to call.
  public abstract class DiscordBotServiceWebRequest<T> where T : new()
  {
    /// <summary>
    /// Each closed type T gets its own static instance, built once when the type is first used. Its
    /// parameterless constructor supplies the method name.
    /// </summary>
    private static readonly T _instance = new T();

    protected static T instance
    {
      get { return _instance; }
    }

    #region Construction

    protected DiscordBotServiceWebRequest(string methodName)
    {
      uri = API_BASE_URL + methodName;
      uriWithArgs = uri ?? "";
    }

    #endregion

    #region Shared

    /// <summary>
    /// Each pair is appended as "&amp;key=value", exactly as given, so keys and values must already
    /// be URL-safe. For example, [("a","1")] gives uriWithArgs + "&amp;a=1". A null or empty list
    /// returns uriWithArgs unchanged.
    /// </summary>
    protected string BuildGETCommandString(IList<KeyValuePair<string, string>> arguments)
    {
      StringBuilder sb = new StringBuilder(this.uriWithArgs);

      if (arguments != null && arguments.Count > 0)
      {
        for (int i = 0; i < arguments.Count; ++i)
        {
          KeyValuePair<string, string> arg = arguments[i];
          sb.Append("&");
          sb.Append(arg.Key);
          sb.Append("=");
          sb.Append(arg.Value);
        }
      }

      return sb.ToString();
    }

    #endregion

    #region Properties

    /// <summary>
    /// The bot service's address; the environment variable ARMADA_BOT_SERVICE_URL points it
    /// elsewhere, e.g. at the stand-in in stubs/DiscordBotService.
    /// </summary>
    protected static string API_BASE_URL
    {
      get { return System.Environment.GetEnvironmentVariable("ARMADA_BOT_SERVICE_URL") ?? "https://game-service.example"; }
    }
    private const string URI_ARGS = "";

    protected readonly string uri;
    protected readonly string uriWithArgs;

    #endregion
  }
}
