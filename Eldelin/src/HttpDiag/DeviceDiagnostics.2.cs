/*
 * Holds the shared root of the diagnostic node tree, creating it on first request, and starts an
 * HttpDiag Server on it; a startup exception is logged, not thrown.
 */
using System;

namespace Eldelin.HttpDiag
{
    public static class DeviceDiagnostics
    {
        private static Node rootNode;
        public static Node GetRootNode()
        {
            if( rootNode == null ) rootNode = new Node( "root" );
            return rootNode;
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
