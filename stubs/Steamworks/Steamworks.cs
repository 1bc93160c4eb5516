// Stand-in for the Steamworks binding (not served): the members the program calls, inert as when
// Steam is absent. Init answers false, so the program takes its own "no Steam" path; nothing here
// talks to a Steam client.
using System;

namespace Steamworks
{
	public enum EResult
	{
		k_EResultOK = 1,
		k_EResultFail = 2,
	}

	public struct HAuthTicket : IEquatable<HAuthTicket>
	{
		public static readonly HAuthTicket Invalid = new HAuthTicket(0);
		public uint m_HAuthTicket;

		public HAuthTicket(uint value) { m_HAuthTicket = value; }

		public bool Equals(HAuthTicket other) { return m_HAuthTicket == other.m_HAuthTicket; }
		public override bool Equals(object obj) { return obj is HAuthTicket other && Equals(other); }
		public override int GetHashCode() { return m_HAuthTicket.GetHashCode(); }
		public override string ToString() { return m_HAuthTicket.ToString(); }
		public static bool operator ==(HAuthTicket a, HAuthTicket b) { return a.m_HAuthTicket == b.m_HAuthTicket; }
		public static bool operator !=(HAuthTicket a, HAuthTicket b) { return a.m_HAuthTicket != b.m_HAuthTicket; }
	}

	public struct CSteamID
	{
		public ulong m_SteamID;
	}

	public struct AppId_t
	{
		public uint m_AppId;
	}

	public struct GetAuthSessionTicketResponse_t
	{
		public HAuthTicket m_hAuthTicket;
		public EResult m_eResult;
	}

	/// Steam is absent: no client to start.
	public static class SteamAPI
	{
		public static bool Init() { return false; }
		public static void RunCallbacks() { }
		public static void Shutdown() { }
	}

	public static class Packsize
	{
		public static bool Test() { return true; }
	}

	public static class DllCheck
	{
		public static bool Test() { return true; }
	}

	/// Never raised: with no client no callback arrives.
	public sealed class Callback<T>
	{
		public delegate void DispatchDelegate(T param);

		public static Callback<T> Create(DispatchDelegate func) { return new Callback<T>(); }
	}

	public static class SteamUser
	{
		public static CSteamID GetSteamID() { return new CSteamID(); }
		public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }

		public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
		{
			pcbTicket = 0;
			return HAuthTicket.Invalid;
		}
	}

	public static class SteamUtils
	{
		public static AppId_t GetAppID() { return new AppId_t(); }
	}
}
