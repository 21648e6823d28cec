/*
 * Copies every element from a reader to a writer in stream order, making one writer call per
 * element type.
 */
namespace FSE
{
   public static class Utils
   {
      public static void Transcode (IReader r, IWriter w)
      {
         // The first Document comes from the stream's leading version header rather than from an
         // element, so it is not written again; a writer such as BinaryWriter emits its own
         // header. Later documents are nested elements and are written normally.
         bool firstread = true;
         while (r.Read())
         {
            switch (r.DataType)
            {
               case DataType.Boolean:
                  w.WriteBoolean(r.Name, r.Boolean);
                  break;

               case DataType.ByteStream:
                  w.WriteByteStream(r.Name, r.Bytes);
                  break;
                  
               case DataType.Document:
                  if (!firstread)
                  {
                     w.WriteBeginDocument(r.Name, r.DocumentVersion);
                  }
                  break;

               case DataType.Sooid:
                  w.WriteSooid(r.Name, r.Sooid);
                  break;

               case DataType.Double:
                  w.WriteDouble(r.Name, r.Double);
                  break;

               case DataType.ElementList:
                  w.WriteBeginElementList(r.Name);
                  break;

               case DataType.EndOfElementList:
                  w.WriteEndElementList();
                  break;

               case DataType.Guid:
                  w.WriteGuid(r.Name, r.Guid);
                  break;

               case DataType.Int32:
                  w.WriteInt32(r.Name, r.Int32);
                  break;

               case DataType.Int64:
                  w.WriteInt64(r.Name, r.Int64);
                  break;

               case DataType.String:
                  w.WriteString(r.Name, r.String);
                  break;
            }
            firstread = false;
         }
      }
   }
}
