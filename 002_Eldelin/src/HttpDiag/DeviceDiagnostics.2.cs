using System;

namespace Eldelin.HttpDiag
{
    public static class DeviceDiagnostics
    {
        public static Node GetRootNode()
        {
            return new Node( "root" );
        }
        public static void Start(){
            try
            {
                new Server( GetRootNode() ).Start();
            }catch( Exception e ) {
                Debug.WriteError( "Error starting HttpDiag Server: " + e );
            }
        }
    }
}
