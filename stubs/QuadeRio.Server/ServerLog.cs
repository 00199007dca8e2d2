// Stands in for the missing QuadeRio API server: its own log records for the debug page, kept in
// memory by a logger provider that records what the app logs at Information and above.
using QuadeRio.Shared;

namespace QuadeRio.Server
{
    public class ServerLog
    {
        private readonly List<logMessage> records = new();

        public void Add(logMessage record)
        {
            lock (records)
            {
                records.Add(record);
                if (records.Count > 10000)
                {
                    records.RemoveRange(0, 1000);
                }
            }
        }

        /// <summary>The records from start up to end (server local time), oldest first.</summary>
        public List<logMessage> Read(DateTime start, DateTime end)
        {
            lock (records)
            {
                return records.Where(x => x.timestamp >= start && x.timestamp <= end).ToList();
            }
        }
    }

    public class ServerLogProvider : ILoggerProvider
    {
        private readonly ServerLog serverLog;
        private readonly IHttpContextAccessor http;

        public ServerLogProvider(ServerLog serverLog, IHttpContextAccessor http)
        {
            this.serverLog = serverLog;
            this.http = http;
        }

        public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

        public void Dispose()
        {
        }

        private class Logger : ILogger
        {
            private readonly ServerLogProvider provider;
            private readonly string category;

            public Logger(ServerLogProvider provider, string category)
            {
                this.provider = provider;
                this.category = category;
            }

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information && logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                {
                    return;
                }
                var request = provider.http.HttpContext?.Request;
                provider.serverLog.Add(new logMessage
                {
                    timestamp = DateTime.Now,
                    Level = logLevel.ToString(),
                    Message = formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception),
                    Logger = category,
                    Url = request == null ? null : request.Path + request.QueryString,
                    Action = request?.Method,
                    EventID = eventId.Id
                });
            }
        }
    }
}
