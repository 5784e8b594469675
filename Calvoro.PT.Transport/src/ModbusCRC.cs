namespace Calvoro.PT.Transport
{
    /// <summary>
    /// CRC-16/MODBUS: reflected polynomial 0xA001, initial value 0xFFFF, over the characters of
    /// the message.
    /// </summary>
    public class ModbusCRC : ICrcAlgorithm
    {
        public int Calculate(string data)
        {
            int crc = 0xFFFF;
            foreach (char c in data)
            {
                crc ^= (byte)c;
                for (int n = 0; n < 8; n++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }
    }
}
