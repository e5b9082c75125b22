// Stand-in for the maker's system configuration library, which can't be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Calbevex.EDL.Configuration
{
    public class ConfigValue<T>
    {
        private T _value;

        public ConfigValue(T value)
        {
            _value = value;
        }

        public T GetValue()
        {
            return _value;
        }

        public void SetValue(T value)
        {
            _value = value;
        }
    }

    public interface ISysConfig
    {
        ConfigValue<string> TraceFile { get; }

        ConfigValue<int> TraceFileSize { get; }

        ConfigValue<int> MessageReceiveTimeout { get; }

        ConfigValue<int> TraceServerPort { get; }
    }

    // Read from a text file of Name=Value lines; an int setting that is missing is 0.
    public class SysConfig : ISysConfig
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public SysConfig(string path)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');

                if (equals > 0)
                {
                    _values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }

            TraceFile = new ConfigValue<string>(this.Get("TraceFile"));
            TraceFileSize = new ConfigValue<int>(this.GetInt("TraceFileSize"));
            MessageReceiveTimeout = new ConfigValue<int>(this.GetInt("MessageReceiveTimeout"));
            TraceServerPort = new ConfigValue<int>(this.GetInt("TraceServerPort"));
        }

        public ConfigValue<string> TraceFile { get; private set; }

        public ConfigValue<int> TraceFileSize { get; private set; }

        public ConfigValue<int> MessageReceiveTimeout { get; private set; }

        public ConfigValue<int> TraceServerPort { get; private set; }

        private string Get(string name)
        {
            string value;
            return _values.TryGetValue(name, out value) ? value : null;
        }

        private int GetInt(string name)
        {
            string value = this.Get(name);
            return value == null ? 0 : int.Parse(value);
        }
    }

    // -config FILE (without it: the SCS_CONFIG_FILE environment variable), -address IP:PORT
    public class CommandLine
    {
        private readonly string _displayName;

        public CommandLine(string displayName)
        {
            _displayName = displayName;
            ConfigFilePath = Environment.GetEnvironmentVariable("SCS_CONFIG_FILE");
        }

        public string ConfigFilePath { get; private set; }

        public IPEndPoint TracingAddress { get; private set; }

        public void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-config" && i + 1 < args.Length)
                {
                    ConfigFilePath = args[++i];
                }
                else if (args[i] == "-address" && i + 1 < args.Length)
                {
                    string address = args[++i];
                    int colon = address.LastIndexOf(':');
                    TracingAddress = new IPEndPoint(IPAddress.Parse(address.Substring(0, colon)), int.Parse(address.Substring(colon + 1)));
                }
                else
                {
                    throw new ParseException(_displayName + ": unknown argument " + args[i]);
                }
            }
        }

        public class ParseException : Exception
        {
            public ParseException(string message) : base(message)
            {
            }
        }
    }
}
