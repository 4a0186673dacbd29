// Stand-in for NetFwTypeLib, the Windows Firewall's COM API, which can't be had here. It holds only
// the members that FirewallBlockIpRule calls and blocks nothing: the rules are kept in the text file
// FirewallRules.txt beside the program, one line a rule with its fields separated by tabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NetFwTypeLib
{
	public enum NET_FW_RULE_DIRECTION_
	{
		NET_FW_RULE_DIR_IN
	}

	public enum NET_FW_ACTION_
	{
		NET_FW_ACTION_BLOCK
	}

	public interface INetFwPolicy2
	{
		INetFwRules Rules { get; }
	}

	public interface INetFwRules
	{
		INetFwRule2 Item(string name);
		void Add(INetFwRule2 rule);
	}

	public interface INetFwRule2
	{
		string Name { get; set; }
		string Description { get; set; }
		NET_FW_RULE_DIRECTION_ Direction { get; set; }
		NET_FW_ACTION_ Action { get; set; }
		bool Enabled { get; set; }
		string InterfaceTypes { get; set; }
		string RemoteAddresses { get; set; }
	}

	/// <summary>
	/// The policy and its rule list in one: it reads the rule file when it is created and
	/// rewrites it whenever a rule is added or one of its rules changes.
	/// </summary>
	public class FwPolicy2 : INetFwPolicy2, INetFwRules
	{
		private static readonly string FilePath = Path.Combine(
			Path.GetDirectoryName(new Uri(typeof(FwPolicy2).Assembly.CodeBase).LocalPath), "FirewallRules.txt");

		private readonly List<FwRule> _rules = new List<FwRule>();

		public FwPolicy2()
		{
			if (File.Exists(FilePath))
			{
				foreach (string line in File.ReadAllLines(FilePath).Where(l => l.Length > 0))
				{
					string[] fields = line.Split('\t');
					_rules.Add(new FwRule()
					{
						Name = fields[0],
						Enabled = bool.Parse(fields[1]),
						Direction = (NET_FW_RULE_DIRECTION_)Enum.Parse(typeof(NET_FW_RULE_DIRECTION_), fields[2]),
						Action = (NET_FW_ACTION_)Enum.Parse(typeof(NET_FW_ACTION_), fields[3]),
						InterfaceTypes = fields[4],
						RemoteAddresses = fields[5],
						Description = fields[6],
						Policy = this
					});
				}
			}
		}

		public INetFwRules Rules
		{
			get { return this; }
		}

		public INetFwRule2 Item(string name)
		{
			FwRule rule = _rules.Find(r => r.Name == name);
			if (rule == null)
			{
				throw new ArgumentException("No firewall rule is named " + name);
			}
			return rule;
		}

		public void Add(INetFwRule2 rule)
		{
			((FwRule)rule).Policy = this;
			_rules.Add((FwRule)rule);
			Save();
		}

		internal void Save()
		{
			File.WriteAllLines(FilePath, _rules.Select(r => string.Join("\t", r.Name, r.Enabled,
				r.Direction, r.Action, r.InterfaceTypes, r.RemoteAddresses, r.Description)));
		}
	}

	/// <summary>
	/// One rule; once added to a policy every change is written to the rule file.
	/// </summary>
	public class FwRule : INetFwRule2
	{
		internal FwPolicy2 Policy;
		private string _name, _description, _interfaceTypes, _remoteAddresses;
		private NET_FW_RULE_DIRECTION_ _direction;
		private NET_FW_ACTION_ _action;
		private bool _enabled;

		public string Name
		{
			get { return _name; }
			set { _name = value; Changed(); }
		}

		public string Description
		{
			get { return _description; }
			set { _description = value; Changed(); }
		}

		public NET_FW_RULE_DIRECTION_ Direction
		{
			get { return _direction; }
			set { _direction = value; Changed(); }
		}

		public NET_FW_ACTION_ Action
		{
			get { return _action; }
			set { _action = value; Changed(); }
		}

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; Changed(); }
		}

		public string InterfaceTypes
		{
			get { return _interfaceTypes; }
			set { _interfaceTypes = value; Changed(); }
		}

		public string RemoteAddresses
		{
			get { return _remoteAddresses; }
			set { _remoteAddresses = value; Changed(); }
		}

		private void Changed()
		{
			if (Policy != null)
			{
				Policy.Save();
			}
		}
	}
}
