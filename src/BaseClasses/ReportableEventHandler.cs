using System;

namespace Cydemex.TalroZa.Server.Acl.BaseClasses
{
	/// <summary>Event delegate for application relay method.</summary>
	public delegate void ReportableEventHandler(Object sender, ReportableEventArgs args);

	/// <summary>Event delegate for messages that inform an application
	/// is about to exit.</summary>
	public delegate void RequestHaltInformationEventHandler(HaltInformationEventArgs e);
}
