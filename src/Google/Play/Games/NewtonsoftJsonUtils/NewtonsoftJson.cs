/*
 * Lazily builds and caches two serializer settings that write property names in snake case, so
 * WindowTitle is written as window_title. The second settings object also indents its output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Google.Play.Games.NewtonsoftJsonUtils
{
    internal static class NewtonsoftJson
    {
        private static JsonSerializerSettings _snakeCaseSerializerSettings = null;
        private static JsonSerializerSettings _snakeCaseIndentedSerializerSettings = null;

        /// <summary>
        /// Created on first read and reused after that, so every caller shares one instance and any
        /// change to it affects them all.
        /// </summary>
        public static JsonSerializerSettings SnakeCaseSerializerSettings =>
            _snakeCaseSerializerSettings ??= new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
            };

        public static JsonSerializerSettings SnakeCaseIndentedSerializerSettings =>
            _snakeCaseIndentedSerializerSettings ??= new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
                Formatting = Formatting.Indented,
            };
    }
}
