/*
 * Event class for the storyboard event "status_text", with a byte level and a string text whose
 * SBField count is 0. It is compared against the generator's output in a test, so it must match it
 * exactly.
 */
using Tallelor.Storyboard;
using System;

namespace Tallelor.Tests.StoryboardEvents;

[SBMessageEventName("status_text")]
public partial class StatusText : StoryboardViewModel
{
	#region Auto Generated Fields
	private Byte _level;
	private string _text;
	#endregion

	#region Auto Generated Properties

	[SBField(1, 1, "level")]
	public Byte Level 
	{
		get { return _level;}
		set { OnSetValue<Byte>(ref _level, value);} 
	}

	[SBField(3, 0, "text")]
	public string Text 
	{
		get { return _text;}
		set { OnSetObject<string>(ref _text, value);} 
	}

	#endregion
}
