/// <summary>
/// Sets ServicePointManager.SecurityProtocol based on which member names the runtime's
/// SecurityProtocolType enum defines. It collects every enum member name as a string and tests for
/// names looked up from ResourceStrings. The first two branches both assign Tls12 and the third
/// assigns Tls. The last branch assigns SystemDefault only when the current setting's name differs
/// from the name it looked up. If no branch matches, the setting is left unchanged.
/// </summary>
internal static class TlsConfigurator {
	internal static void EnableModernTls() {
		var names = new System.Collections.Generic.List<string>();
		foreach (var protocol in System.Enum.GetValues(typeof(System.Net.SecurityProtocolType))) {
			names.Add(protocol.ToString());
		}
		if (names.Contains(ResourceStrings.GetString(-1150876325)) &&
			names.Contains(ResourceStrings.GetString(-1150876320)) &&
			names.Contains(ResourceStrings.GetString(-1150876298)) &&
			names.Contains(ResourceStrings.GetString(-1150876294))) {
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
		} else if (names.Contains(ResourceStrings.GetString(-1150876320)) && names.Contains(ResourceStrings.GetString(-1150876298)) && names.Contains(ResourceStrings.GetString(-1150876294))) {
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
		} else if (names.Contains(ResourceStrings.GetString(-1150876325)) && names.Contains(ResourceStrings.GetString(-1150876320))) {
			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
		} else if (names.Contains(ResourceStrings.GetString(-1150876402))) {
			if (System.Net.ServicePointManager.SecurityProtocol.ToString() != ResourceStrings.GetString(-1150876402)) {
				System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
			}
		}
	}
}
