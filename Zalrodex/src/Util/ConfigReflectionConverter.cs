/*
 * Converts Config to and from JSON by reflection. Reading loads the whole JSON object, then copies
 * matching public properties and then public fields onto a Config, but only for members whose type
 * can hold int, string, bool or the Account dictionaries. Writing emits every public property of
 * the runtime object, with nulls written as JSON null; fields are not written.
 */
using Zalrodex.Interfaces;
using Zalrodex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Reflection ;
namespace Zalrodex.Util
{
    internal class ConfigReflectionConverter : JsonConverter
    {
        /// <summary>
        /// The check is type equality, so a class derived from Config is not handled by this
        /// converter.
        /// </summary>
        public override bool CanConvert ( Type objectType )
        {
            return objectType == typeof ( Config ) ;
        }

        /// <summary>
        /// Read json
        /// </summary>
        /// <returns>object as Config</returns>
        public override object? ReadJson ( JsonReader reader , Type objectType , object? existingValue , JsonSerializer serializer )
        {
            JObject jObject = JObject.Load ( reader ) ;
            // If the serializer passes an existing Config, it is filled in place; otherwise a new
            // one is built with a null argument.
            IConfig? result = existingValue as Config ?? new Config ( null! ) ;

            foreach ( PropertyInfo prop in objectType.GetProperties ( ) )
            {
                // The JObject indexer matches names exactly, and a missing key leaves the member
                // unchanged.
                JToken? jToken = jObject [ prop.Name ] ;

                if ( jToken != null )
                {
                    Type type = prop.PropertyType ;
                    // Conversion runs before the writability and type checks, so a token that
                    // cannot convert to the member type throws even for a member that would be
                    // skipped.
                    object? value = jToken.ToObject ( type ) ;

                    if ( prop.CanWrite )
                    {

                        // IsAssignableFrom asks whether the member's type can hold these types, so
                        // an object-typed property also passes, since object accepts int.
                        if ( type.IsAssignableFrom ( typeof ( int ) ) ||
                            type.IsAssignableFrom ( typeof ( string ) ) ||
                            type.IsAssignableFrom ( typeof ( bool ) ) ||
                            type.IsAssignableFrom ( typeof ( int ) ) ||
                            type.IsAssignableFrom ( typeof ( ConcurrentDictionary<string , Account> ) ) ||
                            type.IsAssignableFrom ( typeof ( Dictionary<string , Account> ) ) )
                        {
                            prop.SetValue ( result , value ) ;
                        }
                    }
                }

            }

            foreach ( FieldInfo fieldInfo in objectType.GetFields ( ) )
            {
                JToken? jToken = jObject [ fieldInfo.Name ] ;

                if ( jToken != null )
                {
                    Type type = fieldInfo.FieldType ;
                    object? value = jToken.ToObject ( type ) ;

                    // Fields pass the check only for the ConcurrentDictionary form, so a plain
                    // Dictionary<string, Account> field is skipped.
                    if ( type.IsAssignableFrom ( typeof ( int ) ) ||
                            type.IsAssignableFrom ( typeof ( string ) ) ||
                            type.IsAssignableFrom ( typeof ( bool ) ) ||
                            type.IsAssignableFrom ( typeof ( int ) ) ||
                            type.IsAssignableFrom ( typeof ( ConcurrentDictionary<string , Account> ) ) )
                    {
                        fieldInfo.SetValue ( result , value ) ;
                    }
                }
            }

            return result ;
        }
        /// <summary>
        /// Write json
        /// </summary>
        public override void WriteJson ( JsonWriter writer , object? value , JsonSerializer serializer )
        {
            Config result = ( Config ) value! ;
            JObject jObject = new ( ) ;

            foreach ( PropertyInfo prop in value!.GetType ( ).GetProperties ( ) )
            {
                object? propVal = prop.GetValue ( result , null ) ;

                // JToken.FromObject without a serializer argument uses default settings, not those
                // of the serializer passed in.
                jObject [ prop.Name ] = propVal == null ? JValue.CreateNull ( ) : JToken.FromObject ( propVal ) ;
            }

            jObject.WriteTo ( writer ) ;
        }
    }
}
