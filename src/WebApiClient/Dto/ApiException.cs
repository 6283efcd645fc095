/*
 * Exception for failed server API calls, keeping its text in Error as well as in Message.
 */
using System;

namespace Resto.Front.Plugins.Brilenor.WebApiClient.Dto
{
    internal class ApiException : Exception
    {
        private const string DefaultMessage = "Ошибка при вызове api сервера Северная Пекарня";

        public readonly string Error;

        public ApiException(string message) : base(message)
        {
            this.Error = message;
        }

        public ApiException() : base(DefaultMessage)
        {
            this.Error = DefaultMessage;
        }

        public override string ToString()
        {
            // Puts the Error text first, followed by the standard exception text.
            return $"{Error}{Environment.NewLine}{base.ToString()}";
        }
    }
}
