using UnityEngine;

public class HidCommandSender : MonoBehaviour
{
}
