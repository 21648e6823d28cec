using System.Collections.Generic;

namespace Eldelin.IPNP {
   public static class Utils {
      public static void SendQuery(Device src, Serial serial, Device dst, string[] names, ResponseHandler cb) {
         new Transaction(src, serial, dst, new Items(new QueryItem(new List<string>(names))), cb).Send();
      }

      /// <summary>
      /// One command whose params are the alternating key, value strings of args (null for none);
      /// cb gets the reply.
      /// </summary>
      public static void SendCommandAck(Device src, Serial serial, Device dst, string command, string[] args, ResponseHandler cb) {
         var cmd = new CommandItem(command);
         for (int i = 0; args != null && i + 1 < args.Length; i += 2)
            cmd.SetParam(args[i], args[i + 1]);
         new Transaction(src, serial, dst, new Items(cmd), cb).Send();
      }

      public static void SendCommandNoAck(Device src, Serial serial, Device dst, string command, string[] args) {
         SendCommandAck(src, serial, dst, command, args, null);
      }
   }
}
