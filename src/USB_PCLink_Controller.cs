/*
 * Holds the start, command, LSB, MSB and checksum bytes of one device report as an immutable value
 * behind read-only getters, and IsValid tells a value built by the constructor apart from a
 * default instance.
 */
using System.Linq;

namespace USB_PCLink {
    /// <summary>
    /// This struct contains the values of a single report from the device.
    /// </summary>
    public struct USB_PCLink_Controller {
        private byte Start;

        private byte Command;

        private byte Lsb;

        private byte Msb;

        private byte Checksum;

        /// <summary>
        /// Only the constructor sets this to true, so default(USB_PCLink_Controller) and new
        /// USB_PCLink_Controller() both report IsValid as false.
        /// </summary>
        private bool valid;

        public USB_PCLink_Controller(byte start, byte command, byte lsb, byte msb, byte checksum) {
            Start = start;
            Command = command;
            Lsb = lsb;
            Msb = msb;
            Checksum = checksum;

            valid = true;
        }

        public byte getStart {
            get { return Start;  }
        }
        public byte getCommand {
            get { return Command; }
        }
        public byte getLSB {
            get { return Lsb; }
        }
        public byte getMSB {
            get { return Msb; }
        }
        public byte getChecksum {
            get { return Checksum; }
        }

        public bool IsValid {
            get { return valid;}
        }
    };
}
