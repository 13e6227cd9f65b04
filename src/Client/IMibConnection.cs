/*
 * Gets, walks and sets MIB values by OID, each call reporting its outcome as a bool.
 */
using System;

namespace IXVEVO.Sda.Client
{
    public interface IMibConnection : IDisposable
    {
        bool GetValue(string oid, out object value);

        bool GetNextValue(string oid, out string nextOid, out object value);

        bool SetValue(string oid, object value);
    }
}
