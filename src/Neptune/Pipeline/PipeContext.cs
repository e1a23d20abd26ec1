using System.Collections.Generic;

namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// Collects the messages of one pipeline run.
    /// </summary>
    public class PipeContext
    {
        public List<Message> Messages { get; } = new List<Message>();

        public void AddMessage(string text)
        {
            Messages.Add(new Message { Text = text });
        }

        /// <summary>
        /// A message that carries a code reports a failure, so it counts as an error.
        /// </summary>
        public void AddMessage(string text, int code)
        {
            AddError(code, text);
        }

        public void AddError(int code, string text)
        {
            Messages.Add(new Message { Text = text, Code = code, Error = true });
        }
    }

    public class Message
    {
        public string Text { get; set; }
        public int Code { get; set; }
        public bool Error { get; set; }
    }
}
