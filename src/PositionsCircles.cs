using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Top view of the seat and game positions: a circle moves off centre by roll (x) and pitch (y),
/// reaching radius at tiltMaxLimit degrees, and turns by yaw.
/// </summary>
public class PositionsCircles : MonoBehaviour
{
	public static PositionsCircles instance;
	public float tiltMaxLimit = 35;
	[SerializeField] private float radius = 100;
	[SerializeField] private RectTransform simCircle;
	[SerializeField] private RectTransform gameCircle;
	[SerializeField] private Text simAnglesText;
	[SerializeField] private Text gameAnglesText;

	void Awake()
	{
		instance = this;
	}

	public void RotateSimTo(Vector3 euler)
	{
		Place(simCircle, simAnglesText, euler);
	}

	public void RotateGameTo(Vector3 euler)
	{
		Place(gameCircle, gameAnglesText, euler);
	}

	// euler is x pitch, y yaw, z roll in degrees.
	private void Place(RectTransform circle, Text text, Vector3 euler)
	{
		circle.anchoredPosition = new Vector2(euler.z, euler.x) * (radius / tiltMaxLimit);
		circle.localRotation = Quaternion.Euler(0, 0, -euler.y);
		text.text = string.Format("Y {0:0.0}  P {1:0.0}  R {2:0.0}", euler.y, euler.x, euler.z);
	}
}
