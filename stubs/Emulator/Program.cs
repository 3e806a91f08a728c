/*
 * The start: reads one emulator command a line from standard input and prints each screen. An
 * exception that the app does not handle ends it with its message and exit code 1.
 */
using System;

namespace Emulator
{
    public static class Program
    {
        public static int Main()
        {
            Phone phone = new Phone();
            try
            {
                Console.Write(phone.Start());
                string line;
                while (!phone.Closed && (line = Console.ReadLine()) != null)
                {
                    Console.Write(phone.Run(line));
                }
                if (!phone.Closed)
                {
                    Console.Write(phone.Run("quit"));
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.GetBaseException().Message);
                return 1;
            }
        }
    }
}
