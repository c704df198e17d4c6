/*
 * Serializable bundle of feature toggles, integer pitch, roll and yaw limits, and a control type
 * string.
 */
using UnityEngine;
[System.Serializable]
public class GameParameters
{
  public bool usingFan;
  public bool usingBuzzer;
  public bool usingYawLimit;
  
  public int pitchForwardLimit;

  public int pitchBackwardLimit;
  public int rollLimit;
  public int yawLimit;
  public int yawReachLimit;
  public int yawReturnLimit;
  public string controlType;
}
