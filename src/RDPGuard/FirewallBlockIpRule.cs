/*
 * Wraps one named Windows Firewall rule through the COM firewall API. The constructor looks the
 * rule up by name. If that lookup throws, it creates an inbound block rule on all interfaces,
 * disabled and with no remote addresses, and adds it to the policy. The properties then read and
 * write the rule's Enabled flag and its comma-separated RemoteAddresses directly on the COM rule
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetFwTypeLib;

namespace TorriTra.RDPGuard
{
	public class FirewallBlockIpRule : IDisposable
	{
		private INetFwPolicy2 _firewallPolicy;
		private INetFwRule2 _rule;

		public FirewallBlockIpRule(String name, string desc)
		{
			_firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

			try
			{
				_rule = (INetFwRule2)_firewallPolicy.Rules.Item(name);
			}
			catch (Exception e)
			{
				// When Item throws, the assignment above never ran, so _rule is still null here.
				if (_rule == null)
				{
					//rule does not exist
					_rule = (INetFwRule2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwRule"));
					_rule.Name = name;
					_rule.Description = desc;
					_rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
					_rule.Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
					_rule.Enabled = false;
					_rule.InterfaceTypes = "All";
					_rule.RemoteAddresses = "";
					_firewallPolicy.Rules.Add(_rule);
				}
				else
				{
					throw e;
				}
			}
		}

		public bool Enabled
		{
			get { return _rule.Enabled; }
			set { _rule.Enabled = value; }
		}

		public List<string> BlockedIPs
		{
			get
			{
				// An empty RemoteAddresses string yields a one-item list holding "".
				return _rule.RemoteAddresses.Split(new char[]{','}).Select(b => b.Trim()).ToList();
			}
			// Each entry is trimmed and the entries are joined with commas, e.g. [" a", "b "]
			// becomes "a,b".
			set { _rule.RemoteAddresses = string.Join(",", value.Select(b => b.Trim()).ToArray()); }
		}

		public string BlockedIPString
		{
			get { return _rule.RemoteAddresses; }
			set { _rule.RemoteAddresses = value; }
		}

		#region IDisposable Members

		public void Dispose()
		{
			_firewallPolicy = null;
			_rule = null;
		}

		#endregion
	}
}
