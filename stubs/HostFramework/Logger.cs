// Stand-in for the programmer host's logging libraries DataIO.Logger and AlbeRo.Logger: each
// line goes to standard output.
using System;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string message, params object[] args)
        {
            Console.WriteLine(message, args);
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}

namespace AlbeRo.Logger
{
    public class FENBENOLogger : DataIO.Logger.DAIOLogger
    {
    }

    public static class FENBENOLogManager
    {
        public static FENBENOLogger GetCurrentClassLogger()
        {
            return new FENBENOLogger();
        }
    }
}
