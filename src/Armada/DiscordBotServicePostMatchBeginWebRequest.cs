using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Armada
{
  /// <summary>
  /// Discord Bot Service POST: Post Match Begin
  /// </summary>
  public sealed class DiscordBotServicePostMatchBeginWebRequest : DiscordBotServiceWebRequestPOST<DiscordBotServicePostMatchBeginWebRequest>
  {
    #region Public API
    public DiscordBotServicePostMatchBeginWebRequest() : base("/post_match_begin/v1")
    {
    }

    /// <summary>
    /// Posts the names of the two players of a starting match. Continues off the captured
    /// context; the result tells whether the service accepted the post.
    /// </summary>
    public static async Task<bool> Execute(string player1, string player2)
    {
      var arguments = new List<KeyValuePair<string, string>>
      {
        new KeyValuePair<string, string>("player1", player1),
        new KeyValuePair<string, string>("player2", player2)
      };

      using (HttpResponseMessage response = await DiscordBotServicePostMatchBeginWebRequest.instance.HTTPPOST(arguments).ConfigureAwait(continueOnCapturedContext: false))
      {
        return response.IsSuccessStatusCode;
      }
    }

    #endregion
  }
}
