/*
 * Converts the file named by the first argument and prints Do's result.
 */
using System;
using Konvertieren;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(new Konverieren().Do(args[0]));
        }
    }
}
