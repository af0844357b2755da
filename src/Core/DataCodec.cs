/*
 * Converts objects to and from compact XML strings with XmlSerializer, caching one serializer per
 * type behind a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace DreadRifts.Core {
  public static class DataCodec {
    private static readonly Dictionary<Type,XmlSerializer> serializers=new Dictionary<Type,XmlSerializer>();
    private static XmlSerializer Serializer(Type type){ lock(serializers){ XmlSerializer serializer; if(!serializers.TryGetValue(type,out serializer))serializers.Add(type,serializer=new XmlSerializer(type)); return serializer; } }
    public static string Encode<T>(T value){
      StringBuilder text=new StringBuilder();
      using(StringWriter writer=new StringWriter(text,CultureInfo.InvariantCulture)){
        XmlWriterSettings settings=new XmlWriterSettings();
        // Omits the declaration and indentation to keep the text short.
        settings.OmitXmlDeclaration=true;
        settings.Indent=false;
        using(XmlWriter xml=XmlWriter.Create(writer,settings))Serializer(typeof(T)).Serialize(xml,value);
      }
      return text.ToString();
    }
    public static T Decode<T>(string text){
      // Null or empty input throws instead of deserializing to a default.
      if(string.IsNullOrEmpty(text))throw new InvalidDataException("Empty serialized data.");
      using(StringReader reader=new StringReader(text)){
        XmlReaderSettings settings=new XmlReaderSettings();
        // DTDs are refused, external resources are not resolved, and documents over 8 Mi
        // characters are rejected.
        settings.DtdProcessing=DtdProcessing.Prohibit;
        settings.XmlResolver=null;
        settings.MaxCharactersInDocument=8*1024*1024;
        using(XmlReader xml=XmlReader.Create(reader,settings))return (T)Serializer(typeof(T)).Deserialize(xml);
      }
    }
  }
}
