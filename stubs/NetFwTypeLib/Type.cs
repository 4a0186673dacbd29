// Stand-in for COM activation, which Mono does not support (System.Type.GetTypeFromProgID throws
// there). Declared in the global namespace, this class is what FirewallBlockIpRule's
// Type.GetTypeFromProgID resolves to, so that file stays as it is.
public static class Type
{
	public static System.Type GetTypeFromProgID(string progID)
	{
		switch (progID)
		{
			case "HNetCfg.FwPolicy2":
				return typeof(NetFwTypeLib.FwPolicy2);
			case "HNetCfg.FwRule":
				return typeof(NetFwTypeLib.FwRule);
			default:
				return System.Type.GetTypeFromProgID(progID);
		}
	}
}
