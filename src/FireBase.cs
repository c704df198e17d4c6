/*
 * Declares an empty MonoBehaviour with no fields or methods.
 */
using UnityEngine.UI;
using System.Net.Sockets;
using UnityEngine.Networking;
using UnityEngine;
using System.Web;
using SimpleJSON;

public class FireBase : MonoBehaviour 
{

}
