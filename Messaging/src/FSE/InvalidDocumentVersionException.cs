/*
 * Reports an unsupported document version number in the exception message.
 */
using System;

namespace FSE
{
   public class InvalidDocumentVersionException : Exception
   {
      public InvalidDocumentVersionException(uint v)
         : base("Invalid FSE Document Version: " + v.ToString())
      {
      }
   }
}
