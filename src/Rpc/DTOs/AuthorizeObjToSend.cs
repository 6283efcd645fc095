/*
 * Builds an authorization payload for Newtonsoft.Json. The organization id is fixed when the
 * object is constructed. The client id, client secret and main-cash-desk flag are read from the
 * application settings each time their getters run, so serialization picks up the current
 * settings. The plugin version comes from the executing assembly.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;

namespace Resto.Front.Plugins.Brilenor.Rpc.DTOs
{
    public class AuthorizeObjToSend
    {
        public AuthorizeObjToSend(Guid groupId)
        {
            OrgId = groupId;
        }

        /// <summary>
        /// The property has only a getter, so only the constructor can set it.
        /// </summary>
        [JsonProperty("orgId")]
        public Guid OrgId { get;}
        
        [JsonProperty("clientID")] 
        public string ClientId => Properties.Settings.Default.ClientID;

        [JsonProperty("clientSecret")] 
        public string ClientSecret => Properties.Settings.Default.ClientSecret;

        [JsonProperty("isMainCashDesk")] 
        public bool IsMainCashDesk => Properties.Settings.Default.IsMainCashDesk;
        
        [JsonProperty("pluginVersion")]
        public string PluginVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
