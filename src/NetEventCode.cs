/*
 * Classifies PUN Photon event codes for a recorder: it filters out framework-level codes, gives
 * readable names for per-event statistics, and reads instantiate and RPC payloads from Photon
 * hashtables. RPC method names come either from an index into the server settings' RpcList, cached
 * in a static field after the first non-empty read, or from a full name string. IsWorldRpcName
 * then matches those names against keywords.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace PeakRecord;

/// <summary>PUN 的 Photon 事件码。</summary>
internal static class NetEventCode
{
	public const byte Rpc = 200;
	public const byte Serialize = 201;
	public const byte Instantiate = 202;
	public const byte Destroy = 204;
	public const byte SerializeReliable = 206;
	public const byte OwnershipRequest = 209;
	public const byte OwnershipTransfer = 210;
	public const byte Properties = 253;

	/// <summary>框架/房间层内部事件:与玩法无关,跳过不录以免淹没日志。</summary>
	public static bool IsIgnored(byte code)
	{
		// Only the codes listed here are skipped; every other code, including the named ones such
		// as 200 and 201, is recorded.
		switch (code)
		{
			case 203:
			case 220:  case 223:
			case 224:
			case 226:
			case 229:  case 230:  case 231:
			case 250: case 251: case 252: case 253: case 254: case 255:
				return true;
		}
		return false;
	}

	/// <summary>事件码 → 人话名,用于"谁在发包"的事件分类统计。</summary>
	public static string Name(byte code)
	{
		switch (code)
		{
			case Rpc: return "RPC";
			case Serialize: return "观察流";
			case Instantiate: return "生成";
			case Destroy: return "销毁";
			case SerializeReliable: return "观察流(可靠)";
			case OwnershipRequest: return "所有权请求";
			case OwnershipTransfer: return "所有权转移";
			case Properties: return "属性";
			// Unnamed codes get a numeric label, e.g. code 207 becomes "事件207".
			default:  return "事件" + code.ToString();
		}
	}

	/// <summary>生成包里没有键 0(预制体名)时视为服务端清理用的生成;解析失败也按此处理。</summary>
	public static bool IsServerCleanupInstantiate(object content)
	{
		try
		{
			ExitGames.Client.Photon.Hashtable table = content as ExitGames.Client.Photon.Hashtable;
			// Content that is not a Hashtable, or is null, makes `as` yield null, so it also
			// counts as a cleanup instantiate.
			return table == null || !table.ContainsKey((byte)0);
		}
		catch
		{
			return true;
		}
	}

	/// <summary>从生成包取预制体名(键 0);取不到返回 null。</summary>
	public static string GetInstantiatePrefabName(object content)
	{
		try
		{
			ExitGames.Client.Photon.Hashtable table = content as ExitGames.Client.Photon.Hashtable;
			if (table == null || !table.ContainsKey((byte)0)) return null;
			// A key-0 value that is not a string returns null rather than throwing.
			return table[(byte)0] as string;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>解析 RPC 包:返回被调方法名(键 5 为 RpcList 索引,否则取键 3 的方法名)。
	/// 失败返回占位串。</summary>
	public static string GetRpcMethodName(ExitGames.Client.Photon.Hashtable table)
	{
		if (table == null) return "(空表)";
		try
		{
			// Key 5 wins over key 3. With index 2 and list [A, B, C] the result is "C"; an index
			// outside the list, or no list, gives e.g. "#7".
			if (table.ContainsKey((byte)5))
			{
				// Non-numeric values make Convert.ToInt32 throw, and the catch turns that into the
				// parse-failure string.
				int idx = System.Convert.ToInt32(table[(byte)5]);
				List<string> list = GetRpcShortNameList();
				if (list != null && idx >= 0 && idx < list.Count) return list[idx];
				return "#" + idx;
			}
			string s = table.ContainsKey((byte)3) ? (table[(byte)3] as string) : null;
			return string.IsNullOrEmpty(s) ? "(无方法名)" : s;
		}
		catch (System.Exception ex)
		{
			return "(解析失败:" + ex.Message + ")";
		}
	}

	private static List<string> _rpcShortNames;

	/// <summary>从 PhotonServerSettings 取 RpcList,取到后缓存。</summary>
	public static List<string> GetRpcShortNameList()
	{
		// Only a non-empty list is cached, so a missing or empty RpcList is looked up again on
		// every call and null is returned until then.
		if (_rpcShortNames != null) return _rpcShortNames;
		try
		{
			ServerSettings s = PhotonNetwork.PhotonServerSettings;
			if (s != null && s.RpcList != null && s.RpcList.Count > 0) _rpcShortNames = s.RpcList;
		}
		catch { }
		return _rpcShortNames;
	}

	/// <summary>方法名(小写)含任一世界关键词即当"世界 RPC"。</summary>
	public static bool IsWorldRpcName(string methodName)
	{
		if (string.IsNullOrEmpty(methodName)) return false;
		// Matching is case-insensitive and by substring, so "OpenChest" hits "open" and "chest",
		// and "Debug" hits "bug".
		string lower = methodName.ToLowerInvariant();
		for (int i = 0; i < WorldKeywords.Length; i++)
		{
			if (lower.Contains(WorldKeywords[i])) return true;
		}
		return false;
	}

	/// <summary>
	/// Keywords must stay lower-case because they are compared against the lower-cased name.
	/// </summary>
	private static readonly string[] WorldKeywords = new string[]
	{
		"wind", "zombie", "mushroom", "bug", "spore", "storm", "tornado", "cyclone", "weather",
		"luggage", "chest", "statue", "petrif", "respawn", "open", "break", "revive"
	};
}
