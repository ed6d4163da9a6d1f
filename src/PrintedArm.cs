using UnityEngine;
using UnityEngine.Networking;
using CasualtiesUnknown;
using LiteNetLib;
using CasualtiesMP;
using LiteEntitySystem;
using HarmonyLib;
using Newtonsoft.Json;
