/*
 * Creates the logger named by the first argument, echoes its lines to the console, then logs the
 * second argument at five levels.
 */
using System;
using loggers;

if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- <name> <text>");
    return;
}

loger.CreateInstance(args[0]);
var logger = loger.Instance;
logger.m_logevent.LogEvent += (sender, e) => Console.WriteLine(e.msg);

logger.Debug(args[1]);
logger.Info(args[1]);
logger.Warn(args[1]);
logger.Error(args[1]);
logger.Alert(args[1]);
