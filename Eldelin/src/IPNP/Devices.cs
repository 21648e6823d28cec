/*
 * Names fixed device types and configuration types. Each Device constant is built from hex text of
 * at most 8 digits, so it becomes a short number in the first four bytes of its GUID, with the
 * rest zero. ConfigurationType values are whole GUIDs that differ only in their last byte.
 */
using System;

namespace Eldelin.IPNP {
   /// <summary>
   /// Device types. Their numbers are nowhere in the code; these are this project's own, used
   /// consistently by the tracker, the updater and the stand-ins.
   /// </summary>
   public static class Devices {
      /// <summary>
      /// The text is parsed as hex, so "0001" holds 1, and Device.ToString prints it back as
      /// "0001"; "000a" holds 10.
      /// </summary>
      public static readonly Device Goer = new Device("0001");
      public static readonly Device Store = new Device("0002");
      public static readonly Device EnsembleStore = new Device("0003");
      public static readonly Device Source = new Device("0004");
      public static readonly Device Control = new Device("0005");
      public static readonly Device Broker = new Device("0006");
      public static readonly Device AudioEndpoint = new Device("0007");
      public static readonly Device AudioDevice = new Device("0008");
      public static readonly Device EnsembleAudioDevice = new Device("0009");
      public static readonly Device ControlClient = new Device("000a");
      public static readonly Device Worker = new Device("000b");
      public static readonly Device ControlPCGoer = new Device("000c");
      public static readonly Device ControlMacGoer = new Device("000d");
      public static readonly Device ID40 = new Device("0040");
      /// <summary>
      /// Each bootloader constant is its device's number plus 0x1000: "0040" holds 64 and "1040"
      /// holds 4160.
      /// </summary>
      public static readonly Device ID40Bootloader = new Device("1040");
      public static readonly Device ID41 = new Device("0041");
      public static readonly Device ID41Bootloader = new Device("1041");
      /// <summary>
      /// The text is hex, so "0200" holds 512, not two hundred.
      /// </summary>
      public static readonly Device MS200 = new Device("0200");
      public static readonly Device MS200Bootloader = new Device("1200");
      public static readonly Device M218 = new Device("0218");
      public static readonly Device M218Bootloader = new Device("1218");
      public static readonly Device M251 = new Device("0251");
      public static readonly Device M251Bootloader = new Device("1251");
      public static readonly Device Solo = new Device("0300");
      public static readonly Device SoloBootloader = new Device("1300");
   }

   /// <summary>
   /// What a box is set up as, reported in "configuration_type". The values are nowhere in the
   /// code; these are this project's own: the GUID 00000000-4350-4e54-0000-0000000000nn.
   /// </summary>
   public static class ConfigurationType {
      /// <summary>
      /// Only the last byte of the Guid(int, short, short, byte...) constructor varies, so _T(11)
      /// gives 00000000-4350-4e54-0000-00000000000b.
      /// </summary>
      static Guid _T(byte n) { return new Guid(0, 0x4350, 0x4e54, 0, 0, 0, 0, 0, 0, 0, n); }

      /// <summary>
      /// Empty is Guid.Empty itself rather than a _T value, so it lacks the 4350-4e54 middle that
      /// every other value here carries.
      /// </summary>
      public static readonly Guid Empty = Guid.Empty;
      public static readonly Guid GenericGoer = _T(1);
      public static readonly Guid EnsembleGoer = _T(2);
      public static readonly Guid SourceGoer = _T(3);
      public static readonly Guid StoreGoer = _T(4);
      public static readonly Guid ControlTenGoer = _T(5);
      public static readonly Guid ControlFifteenGoer = _T(6);
      public static readonly Guid ThirdPartyNASGoer = _T(7);
      public static readonly Guid TouchPC = _T(8);
      public static readonly Guid ControlPCGoer = _T(9);
      public static readonly Guid ControlMacGoer = _T(10);
      public static readonly Guid ID40 = _T(11);
      public static readonly Guid Solo = _T(12);
      public static readonly Guid M251 = _T(13);
      public static readonly Guid SourceAudioEndpoint = _T(14);
      public static readonly Guid RMEAudioEndpoint = _T(15);
      public static readonly Guid ValbedorAudioEndpoint = _T(16);
      public static readonly Guid MC200AudioEndpoint = _T(17);
   }
}
