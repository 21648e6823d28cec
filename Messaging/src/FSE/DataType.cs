namespace FSE
{
   /// <summary>
   /// Element type codes, written as one byte. Every scalar code has the SCALAR bit set; the two
   /// boolean codes carry their value (Common.cs). Boolean itself is never written: readers report
   /// both boolean codes as Boolean.
   /// </summary>
   public enum DataType : byte
   {
      Root = 0,
      Document = 0x01,
      ElementList = 0x02,
      EndOfElementList = 0x03,
      SCALAR = 0x80,
      Int32 = 0x81,
      Int64 = 0x82,
      Double = 0x83,
      String = 0x84,
      ByteStream = 0x85,
      SCALAR_TRUE = Common.FSE_TYPE_BOOLEAN_TRUE,
      SCALAR_FALSE = Common.FSE_TYPE_BOOLEAN_FALSE,
      Guid = 0x88,
      Sooid = 0x89,
      Boolean = 0x8A
   }
}
