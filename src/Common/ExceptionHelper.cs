using System;
using System.Collections.Generic;

namespace IS.GTNExpert.Platform.Common
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Сообщение исключения и сообщения всех вложенных исключений, каждое с новой строки
        /// </summary>
        public static string GetFullMessage(Exception exception)
        {
            var messages = new List<string>();
            for (var current = exception; current != null; current = current.InnerException)
            {
                messages.Add(current.Message);
            }

            return string.Join(Environment.NewLine, messages);
        }
    }
}
