// Stand-in for the AD300A fire panel network interface (NIC): the console that plays the device.
using System;
using System.Text;
using System.Threading;
using AD300A;

namespace AD300A_NIC
{
    public static class Program
    {
        private const string Usage =
            "usage: AD300A_NIC [port [node address]]  (defaults 10001 3); commands, one a line:\n" +
            "  reset | activatesirens | silencesirens | accepted | evacuation\n" +
            "  fault | disconnection | prealarm | alarm | buttonalarm <central> <loop> <zone> <address> <point type> <value> [zone text[|point text]]\n" +
            "  slavedisplay | masterdisplay | autosearch | resync | reserved | connect | disconnect";

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 10001;
            int nodeAddress = args.Length > 1 ? int.Parse(args[1]) : 3;

            var nic = new NicStandIn(port, nodeAddress);
            Console.WriteLine("AD300A NIC stand-in on 127.0.0.1:{0}, panel {1}, node {2}", nic.Port, NicStandIn.PanelAddress, nodeAddress);
            Console.WriteLine(Usage);

            new Thread(() =>
            {
                foreach (Packet packet in nic.Received.GetConsumingEnumerable())
                    Console.WriteLine("<-- " + packet.Describe(Encoding.ASCII, true));
            }) { IsBackground = true }.Start();
            nic.StartStatusChecks(1000);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Packet sent = RunCommand(nic, line);
                Console.WriteLine(sent == null ? "not sent: " + line : "--> " + sent.Describe(Encoding.ASCII, true));
            }
        }

        /// <summary>
        /// Sends the packet that one command line names; null for a bad command or when nobody is connected.
        /// </summary>
        private static Packet RunCommand(NicStandIn nic, string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 8, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return null;

            Packet.BCodes bcode;
            Packet.ICodes icode;
            if (Enum.TryParse(words[0], true, out bcode) && bcode >= Packet.BCodes.Reset && bcode <= Packet.BCodes.Evacuation)
                return nic.SendBroadcast(bcode);
            if (!Enum.TryParse(words[0], true, out icode))
                return null;
            if (icode < Packet.ICodes.Fault || icode > Packet.ICodes.ButtonAlarm)
                return nic.SendIndividual(icode);

            var numbers = new byte[6];
            for (int i = 0; i < numbers.Length; i++)
                if (words.Length <= i + 1 || !byte.TryParse(words[i + 1], out numbers[i]))
                    return null;
            string[] texts = (words.Length > 7 ? words[7] : "").Split('|');
            return nic.SendEvent(icode, numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5],
                                 texts[0], texts.Length > 1 ? texts[1] : "");
        }
    }
}
