using System;
using System.Linq;
using DBLayer;
using DBLayer.Interfaces;

namespace TokenExample
{
    // Makes a token with the project's Encryptor and reads it back:
    // TokenExample LOGIN PASSWORD UTC_OFFSET_MINUTES DEVICE[,DEVICE...] FROM TO
    class Program
    {
        static void Main(string[] args)
        {
            IEncryptor encryptor = new FendeFen.Helpers.Encryptor();
            var made = new Tokenizer(encryptor, new MakeTokenModel
            {
                SLogin = args[0],
                SPass = args[1],
                UTCOffset = int.Parse(args[2]),
                SDevices = args[3].Split(',').Select(int.Parse).ToArray(),
                SFrom = args[4],
                STo = args[5],
            });
            Console.WriteLine("Token: " + made.Token);

            var read = new Tokenizer(encryptor, made.Token);
            Console.WriteLine(read);
            Console.WriteLine("Devices: " + string.Join(",", read.Serials));
        }
    }
}
