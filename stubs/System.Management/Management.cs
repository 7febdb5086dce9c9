// Stand-in for Windows' WMI (System.Management), which Mono does not implement: only the
// members that Pelrevan.Communication.VCP.Utils calls. It answers "SELECT * FROM <Class>" and
// "SELECT * FROM <Class> WHERE <Property> = '<value>'" from the file <Class>.tsv in the folder
// that the environment variable WMI_DATA names: a first line of property names, then one
// instance a line, values separated by tabs. Without such a file the class has no instances.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementScope
	{
		public ManagementScope(string path)
		{
		}

		public void Connect()
		{
		}
	}

	public class ObjectQuery
	{
		internal readonly string m_QueryString;

		public ObjectQuery(string queryString)
		{
			m_QueryString = queryString;
		}
	}

	public class ManagementObject
	{
		private readonly Dictionary<string, string> m_Properties;

		internal ManagementObject(Dictionary<string, string> properties)
		{
			m_Properties = properties;
		}

		public object this[string propertyName]
		{
			get
			{
				string value;
				return m_Properties.TryGetValue(propertyName, out value) ? value : null;
			}
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> m_Objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			m_Objects = objects;
		}

		public int Count
		{
			get
			{
				return m_Objects.Count;
			}
		}

		public IEnumerator GetEnumerator()
		{
			return m_Objects.GetEnumerator();
		}

		// The stand-in holds no unmanaged resources: Dispose has nothing to release.
		public void Dispose()
		{
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private static readonly Regex s_Query = new Regex(
			@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);

		private readonly ObjectQuery m_Query;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			m_Query = query;
		}

		public ManagementObjectCollection Get()
		{
			Match match = s_Query.Match(m_Query.m_QueryString);
			if (!match.Success)
			{
				throw new NotSupportedException("Query not supported: " + m_Query.m_QueryString);
			}
			string property = match.Groups[2].Success ? match.Groups[2].Value : null;
			string wanted = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");

			List<ManagementObject> objects = new List<ManagementObject>();
			string folder = Environment.GetEnvironmentVariable("WMI_DATA");
			string file = folder == null ? null : Path.Combine(folder, match.Groups[1].Value + ".tsv");
			if (file == null || !File.Exists(file))
			{
				return new ManagementObjectCollection(objects);
			}
			string[] lines = File.ReadAllLines(file);
			string[] names = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
			for (int i = 1; i < lines.Length; i++)
			{
				if (lines[i].Length == 0)
				{
					continue;
				}
				string[] values = lines[i].Split('\t');
				Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				for (int j = 0; j < names.Length && j < values.Length; j++)
				{
					properties[names[j]] = values[j];
				}
				string value;
				if (property == null || (properties.TryGetValue(property, out value) && string.Equals(value, wanted, StringComparison.OrdinalIgnoreCase)))
				{
					objects.Add(new ManagementObject(properties));
				}
			}
			return new ManagementObjectCollection(objects);
		}

		public void Dispose()
		{
		}
	}
}
