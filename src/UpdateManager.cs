using UnityEngine;

// Fetched by ConfigManager.Awake; nothing of it is called.
public class UpdateManager : MonoBehaviour
{
}
