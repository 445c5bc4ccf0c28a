/*
 * Event class for the storyboard event "engine_values", whose SBField attributes give each
 * property's wire name and two numbers, 3 for the lamps array against 1 for the scalars. A test
 * compares this file with the generator's output from CustomEvents.evt, so hand edits make that
 * test fail.
 */
using Tallelor.Storyboard;
using System;

namespace Tallelor.Tests.StoryboardEvents;

[SBMessageEventName("engine_values")]
public partial class EngineValues : StoryboardViewModel
{
	#region Auto Generated Fields
	private Int32 _rpm;
	private float _coolant_temp;
	private UInt16[] _lamps;
	#endregion

	#region Auto Generated Properties

	[SBField(1, 1, "rpm")]
	public Int32 Rpm 
	{
		get { return _rpm;}
		// Value-type fields are set through OnSetValue, and the array below through OnSetObject.
		set { OnSetValue<Int32>(ref _rpm, value);} 
	}

	[SBField(3, 1, "coolant_temp")]
	public float CoolantTemp 
	{
		get { return _coolant_temp;}
		set { OnSetValue<float>(ref _coolant_temp, value);} 
	}

	[SBField(5, 3, "lamps")]
	public UInt16[] Lamps 
	{
		get { return _lamps;}
		set { OnSetObject<UInt16[]>(ref _lamps, value);} 
	}

	#endregion
}
