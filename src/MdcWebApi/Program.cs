/*
 * Serves as a console entry point that only prints a notice and waits for Enter.
 */
using System;

namespace MdcWebApi
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Do not run me directly; Press enter to Quit");
			Console.ReadLine();
        }
    }
}
