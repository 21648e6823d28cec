/*
 * Kinds of token in the text form that TextWriter writes.
 */
namespace FSE
{
   enum _TokenType
   {
      LCurly,
      RCurly,
      Identifier,
      String,
      Int,
      Int64,
      Double,
      Base64Blob,
      Guid,
      Sooid
   }
}
