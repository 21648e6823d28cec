namespace FSE
{
   class Common
   {
      // based on FS type enum
      public const int FSE_TYPE_BOOLEAN_TRUE  = 0x86;
      public const int FSE_TYPE_BOOLEAN_FALSE = 0x87;
   }
}
