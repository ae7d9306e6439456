using System;
using IS.GTNExpert.Platform.Encryption;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var productCode = args[0];
            Console.WriteLine("Регион: {0}", KeyDecoder.GetRegion(productCode));
            Console.WriteLine("Код активации: {0}", KeyDecoder.MakeActivationCode(productCode));
            Console.WriteLine("Пароль USMT на сегодня: {0}", KeyDecoder.MakeUsmtPassword(DateTime.Today));
        }
    }
}
