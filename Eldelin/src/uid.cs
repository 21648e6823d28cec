using System;

namespace Eldelin
{
// we want a 128 bit ID, but since keystore and others want an octet, and because we may encounter
// some mysterious problems with the guids being malformed, we just encode the guid into base64
// so that ids coming in from external source are modified into
//
// Notice we do not use the standard base64 string but rather the modified '-' instead of '/' and
// removing any '=' padding we may discover. 

public static class UID {

/// <summary>
/// Always 22 characters: 16 bytes give 24 base64 characters, and the two trailing '=' are removed.
/// </summary>
public static string GetUID() { return EncodeGUID(Guid.NewGuid()); }
/// <summary>
/// Only '/' is swapped, to '-'; '+' stays as it is. Example: an output of 22 characters is what
/// DecodeGUID puts its "==" back on.
/// </summary>
public static string EncodeGUID(Guid g) { return Convert.ToBase64String(g.ToByteArray()).Replace("/","-").Replace("=",""); }
public static string EncodeGUIDLong(Guid g) { return g.ToString("N"); }

/// <summary>
/// Chooses the format by length: 22 to 24 is this class's base64 form, 32 is the "N" form from
/// EncodeGUIDLong, 36 is the hyphenated form. A null id throws NullReferenceException.
/// </summary>
public static Guid DecodeGUID(string id) { 
    switch(id.Length) {
        // 22 or 23 characters are padded out to 24 and decoded again.
        case 22: return DecodeGUID(id + "=="); // pad it up
        case 23: return DecodeGUID(id + "="); // pad it up 
        // Reverses the '-' swap; any decode error is rethrown as a plain Exception that keeps the
        // input but not the cause.
        case 24: try { return new Guid(Convert.FromBase64String(id.Replace("-","/"))); } catch { throw new Exception("UID {"+id+"} is not a base64 encoded GUID"); }
        case 32: try { return new Guid(id); } catch { throw new Exception("UID {"+id+"} is not a GUID (but is 32 chars)"); }
        case 36: try { return new Guid(id); } catch { throw new Exception("UID {"+id+"} is not a GUID (but is 36 chars)"); }
    }
    // Any other length is rejected.
    throw new Exception("UID {"+id+"} is not a GUID (len is "+id.Length+")");
}
}
}
