using UnityEngine;
using UnityEngine.UI;

// The parts of one control mode list button.
public class ModeButtonComponents : MonoBehaviour
{
	public Text buttonText;
	public Button main;
	public Button edit;
	public Button delete;
	public Image img;
}
