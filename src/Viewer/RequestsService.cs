/*
 * An empty Unity component that adds no fields, methods or behaviour.
 */
using UnityEngine;

internal class RequestsService : MonoBehaviour
{
}
