/*
 * Base for bot service POST requests: HTTPPOST sends the arguments as a form-urlencoded body to
 * the method's URL and returns the raw response without reading it.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Armada
{
  /// <summary>
  /// Generic lightweight multi-purpose singleton HTTPS POST webrequest object.
  /// </summary>
  public abstract class DiscordBotServiceWebRequestPOST<T> : DiscordBotServiceWebRequest<T> where T : DiscordBotServiceWebRequestPOST<T>, new()
  {
    #region Construction

    protected DiscordBotServiceWebRequestPOST(string methodName) : base(methodName)
    {
    }
    #endregion

    #region Protected Static API
    protected async Task<HttpResponseMessage> HTTPPOST(IList<KeyValuePair<string, string>> arguments)
    {
      HttpClient client = new HttpClient();

      // Copies the arguments, treating null as no fields, so the form content always gets a list.
      var values = arguments != null ? new List<KeyValuePair<string, string>>(arguments) : new List<KeyValuePair<string, string>>(); 
      var content = new FormUrlEncodedContent(values);

      // Posts to uri, not uriWithArgs, so arguments travel only in the body. The status code isn't
      // checked here, so a non-success reply is returned like any other, and the caller has to
      // inspect and dispose it.
      var response = await client.PostAsync(base.uri, content);
      return response;
    }
    #endregion
  }
}
