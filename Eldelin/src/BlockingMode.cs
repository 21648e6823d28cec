/*
 * Two-valued option, Wait or NoWait, for calls that take a blocking mode.
 */
namespace Eldelin
{	
   public enum BlockingMode
   {
       Wait,
       NoWait
   }
}
