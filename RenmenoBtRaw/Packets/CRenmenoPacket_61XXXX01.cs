/*
 * Wraps a CRenmenoPacket, reads a gap index from payload byte 58, maps it to a gap width and
 * stores that width on the wrapped packet during construction.
 */
namespace RenmenoBtRaw.Packets {
    using System;

    public class CRenmenoPacket_61XXXX01 {
        public byte[] abPayLoad {
            get {
                return _objRenmenoPacket.abPayLoad;
            }
        }

        // byte at position 58
        public byte bGapIndex {
            get {
                // Throws if the payload is shorter than 59 bytes.
                return abPayLoad[58];
            }
        }

        public int gap {
            get {
                switch (bGapIndex) {
                    default:
                        // Every index value maps to 40.
                        return 40;
                }
            }
        }

        private bool bKnownGap {
            get {
                return gap != 0;
            }
        }

        public CRenmenoPacket _objRenmenoPacket = null;

        public CRenmenoPacket_61XXXX01(CRenmenoPacket objRenmenoPacket) {
            _objRenmenoPacket = objRenmenoPacket;
            // This is set before the check, so the wrapped packet is changed even if the
            // constructor throws.
            _objRenmenoPacket.gap = gap;
            if (!bKnownGap) {
                throw new Exception("CRenmenoPacket_61XXXX01() Unknown format.");
            }
        }

        public override string ToString() {
            return _objRenmenoPacket.GetDataTableDescription();
        }
    }
}   // namespace RenmenoBtRaw.Packets
