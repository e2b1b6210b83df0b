/*
 * Enables the assigned video player and its object when the scene starts, then plays it once.
 */
using System.Net.Sockets;

using UnityEngine;
using UnityEngine.UI;

using UnityEngine.Video;

public class justplay : MonoBehaviour
{
    public VideoPlayer VP;

    void Start()
    {
        VP.enabled = true;
        VP.gameObject.SetActive(true);
        VP.Play();
    }

    void Update()
    {
        
    }
}
