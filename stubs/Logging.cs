// Stand-in of the host frame's logging and exception types: a message is one line on the console.
using System;

namespace DRAVEVIO.PCM.Utility.Logging
{
    public enum Category
    {
        Debug,
        Information,
        Warning,
        Error
    }

    public class PCMToolMessage
    {
        public PCMToolMessage(string text, Category category) : this(text, category, "", "")
        {
        }

        public PCMToolMessage(string text, Category category, string source, string target) : this(text, category, source, target, null)
        {
        }

        public PCMToolMessage(string text, Category category, string source, string target, object sender)
        {
            Console.WriteLine("[" + category + "] " + (string.IsNullOrEmpty(target) ? "" : target + ": ") + text);
        }
    }
}

namespace DRAVEVIO.PCM.Utility.Exceptions
{
    using DRAVEVIO.PCM.Utility.Logging;

    public class PCMToolException : Exception
    {
        public PCMToolException(string text, Category category) : base(text)
        {
        }
    }

    public class BeginSessionCancelledException : Exception
    {
    }
}
