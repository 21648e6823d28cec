/*
 * Parse error that carries a line and character position and folds them into its message.
 */
using System;

namespace FSE
{
   public class ParseException : Exception
   {
      public int Line
      {
         get
         {
            return _line;
         }
         set
         {
            _line = value;
         }
      }

      public int Character
      {
         get
         {
            return _char;
         }
         set
         {
            _char = value;
         }
      }

      public ParseException(string s)
         : this(s, 0, 0)
      {
      }

      public ParseException(string s, int line, int character)
         : base(s)
      {
         _line = line;
         _char = character;
      }

      /// <summary>
      /// Message returns ToString so the location appears wherever the message is shown; ToString
      /// reads base.Message so it does not call back into this override.
      /// </summary>
      public override string Message
      {
         get
         {
            return ToString();
         }
      }

      public override string ToString()
      {
         // A line of 0, as set by the one-argument constructor, is treated as no location.
         if (_line > 0)
         {
            return String.Format("{0} at line {1} character {2}", base.Message, this._line, this._char);
         }
         return base.Message + " at unspecified location";
      }
     
      int _line;
      int _char;
   }
}
