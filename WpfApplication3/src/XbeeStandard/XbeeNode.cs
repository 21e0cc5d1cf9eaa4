using System;

namespace XbeeStandard
{
    /// <summary>
    /// A radio found by node discovery: its 64-bit address (SH, SL) and its node identifier (NI)
    /// </summary>
    public class XbeeNode
    {
        UInt64 _address;
        string _nodeIdentifier;

        public UInt64 Address
        {
            get { return _address; }
        }

        public string NodeIdentifier
        {
            get { return _nodeIdentifier; }
        }

        public XbeeNode(UInt64 address, string nodeIdentifier)
        {
            _address = address;
            _nodeIdentifier = nodeIdentifier;
        }
    }
}
