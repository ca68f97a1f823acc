/*
 * A test whose run coroutine ends at once without doing any steps.
 */
using UnityEngine;
using System.Collections;
using application.logic;
using ralveto;
using aux;

public class TestOpenStampAttachmentAndGoBack : TestBase
{
    protected override IEnumerator InnerRun()
    {
        yield break;
    }
}
