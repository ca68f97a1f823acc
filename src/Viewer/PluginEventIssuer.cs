/*
 * Triggers the document processor's plugin event once per frame, after Update.
 */
using UnityEngine;

internal class PluginEventIssuer : MonoBehaviour
{
  private void LateUpdate()
  {
    VectorDocumentProcessor.IssuePluginEvent();
  }
}
