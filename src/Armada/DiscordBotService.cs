using System;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using static DiscordGameBridge;
using Newtonsoft.Json;


namespace Armada
{
#if false // repeats DiscordBotServiceWebRequest*.cs and DiscordBotServiceGet*WebRequest.cs, which are built
    public abstract class DiscordBotServiceWebRequest<T> where T : new()
    {
        protected const string API_BASE_URL = "https://matchbot.example";

        const string URI_ARGS = "";

        protected readonly string uri;
        protected readonly string uriWithArgs;

        /// <summary>
        /// One shared instance per closed generic type, created when that type is first used.
        /// </summary>
        private static T _instance = new T();
        protected static T instance
        {
            get { return _instance; }
        }

        protected DiscordBotServiceWebRequest( string methodName )
        {
            this.uri = DiscordBotServiceWebRequest<T>.API_BASE_URL + methodName;
            this.uriWithArgs = this.uri + DiscordBotServiceWebRequest<T>.URI_ARGS;
        }

        /// <summary>
        /// Each argument is prefixed with "&amp;" and written without URL encoding, so keys and
        /// values containing "&amp;", "=" or spaces change the query.
        /// </summary>
        protected string BuildGETCommandString( IList<KeyValuePair<string,string>> arguments )
        {
            StringBuilder commandString = new StringBuilder( this.uriWithArgs );
            if ( ( arguments != null ) && ( arguments.Count > 0 ) )
            {
                for ( int index = 0 ; index < arguments.Count ; ++index )
                {
                    KeyValuePair<string,string> argument = arguments[index];

                    commandString.Append( "&" );
                    commandString.Append( argument.Key );
                    commandString.Append( "=" );
                    commandString.Append( argument.Value );
                }
            }

            return commandString.ToString();
        }
    }

    public abstract class DiscordBotServiceWebRequestGET<T> : DiscordBotServiceWebRequest<T>
        where T : DiscordBotServiceWebRequestGET<T>, new()
    {
        protected DiscordBotServiceWebRequestGET( string methodName )
            : base( methodName )
        {}

        protected async Task<string> HTTPGET( IList<KeyValuePair<string,string>> arguments )
        {
            // A new HttpClient is created per call; network and non-success status errors surface
            // as exceptions from the awaited task.
            HttpClient client = new HttpClient();
            string response = await client.GetStringAsync( this.BuildGETCommandString( arguments ) );
            // Newlines and tabs are stripped from the whole body, including any inside JSON string
            // values.
            response = response.Replace("\n","").Replace("\t","");
            return response;
        }
    }

    public abstract class DiscordBotServiceWebRequestPOST<T> : DiscordBotServiceWebRequest<T>
        where T : DiscordBotServiceWebRequestPOST<T>, new()
    {
        protected DiscordBotServiceWebRequestPOST( string methodName )
            : base( methodName )
        {}

        protected async Task<HttpResponseMessage> HTTPPOST( IList<KeyValuePair<string,string>> arguments )
        {
            HttpClient client = new HttpClient();
            // A null argument list sends an empty form body instead of throwing.
            var postArgs = ( arguments != null ) ? new List<KeyValuePair<string,string>>( arguments ) : new List<KeyValuePair<string,string>>();
            HttpResponseMessage response = await client.PostAsync(
                this.uri,
                new FormUrlEncodedContent( postArgs ) //convert pairs into url encoding
                );
            return response;
        }
    }


    public sealed class DiscordBotServiceGetNewsWebRequest : DiscordBotServiceWebRequestGET<DiscordBotServiceGetNewsWebRequest>
    {
        public struct Response
        {
            public string result;
        }

        public DiscordBotServiceGetNewsWebRequest()
            : base( "/get_news/v1" )
        {}

        public static async Task<DiscordBotServiceGetNewsWebRequest.Response> Execute()
        {
            // ConfigureAwait(false) means the code after the await may run off the calling thread,
            // so callers must not touch game state directly from that continuation.
            string response = await DiscordBotServiceGetNewsWebRequest.instance.HTTPGET(
                    new List<KeyValuePair<string, string>>()
                    ).ConfigureAwait( false );
            // Deserializing into a struct means missing fields take their defaults, for example
            // result becomes null.
            Response deserialized = JsonConvert.DeserializeObject<Response>( response );
            return deserialized;
        }
    }

    public sealed class DiscordBotServiceGetMatchHistoryWebRequest : DiscordBotServiceWebRequestGET<DiscordBotServiceGetMatchHistoryWebRequest>
    {
        public struct Response
        {
            public int count;
            public int event_counter;
            public MatchHistory[] history;
        }

        public DiscordBotServiceGetMatchHistoryWebRequest()
            : base( "/get_match_history/v1" )
        {}

        public static async Task<DiscordBotServiceGetMatchHistoryWebRequest.Response> Execute()
        {
            string response = await DiscordBotServiceGetMatchHistoryWebRequest.instance.HTTPGET(
                    new List<KeyValuePair<string, string>>()
                    ).ConfigureAwait( false );
            Response deserialized = JsonConvert.DeserializeObject<Response>( response );
            return deserialized;
        }
    }
#endif
}
