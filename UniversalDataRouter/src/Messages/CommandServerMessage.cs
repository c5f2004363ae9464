/*
 * A message about an external device or a command server, sent through the messenger and written
 * to the Router's log.
 */
using System;

namespace UniversalDataRouter.Messages
{
    internal class CommandServerMessage
    {
        #region Constructors

        public CommandServerMessage(DateTime time, string text)
        {
            Time = time;
            Text = text;
        }

        #endregion

        #region Properties

        public DateTime Time { get; }

        public string Text { get; }

        #endregion
    }
}
