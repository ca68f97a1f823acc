/*
 * Creates a new TestOpenStampAttachmentAndGoBack each time a test is requested.
 */
using UnityEngine;

public class TestOpenStampAttachmentAndGoBack_Container : TestMonoContainer {

	protected override ITest CreateTest ()
	{
		return new TestOpenStampAttachmentAndGoBack ();
	}
}
