using UnityEngine;
using UnityEngine.Networking;
using LiteNetLib;
using HarmonyLib;
using Newtonsoft.Json;
