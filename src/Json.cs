/*
 * Turns objects into JSON and reads JSON back only as a top-level object, failing with
 * ArgumentException or InvalidDataException. Field lookups give empty text or NaN instead of
 * throwing when a key is missing or holds another type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
namespace PrivateRemote {
static class Json {
  internal static string Write(object value){return new JavaScriptSerializer().Serialize(value);}
  internal static Dictionary<string,object> Read(string text){
    // Some malformed text makes the serializer throw InvalidOperationException; callers expect ArgumentException.
    object value;try{value=new JavaScriptSerializer().DeserializeObject(text);}catch(InvalidOperationException error){throw new ArgumentException(error.Message,error);}
    // An array or empty text yields no dictionary and is refused.
    var values=value as Dictionary<string,object>;if(values==null)throw new InvalidDataException("JSON object expected");return values;
  }
  internal static string String(Dictionary<string,object> values,string key){object value;return values.TryGetValue(key,out value)&&value is string text?text:"";}
  /// <summary>
  /// A string, even "5", or a bool gives NaN.
  /// </summary>
  internal static double Number(Dictionary<string,object> values,string key){object value;return values.TryGetValue(key,out value)&&(value is int||value is long||value is decimal||value is double)?Convert.ToDouble(value,CultureInfo.InvariantCulture):double.NaN;}
}
}
