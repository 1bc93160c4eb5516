// Stand-in for SDL2 members the NuGet binding (Sayers.SDL2.Core, made for SDL 2.0.20) does not hold:
// each is bound to the same native SDL2 library the binding loads (Debian's libSDL2-2.0.so.0).
using System.Runtime.InteropServices;

namespace SDL2
{
	public static class SDLExtra
	{
		private const string nativeLibName = "SDL2";

		[DllImport(nativeLibName, EntryPoint = "SDL_ClearComposition", CallingConvention = CallingConvention.Cdecl)]
		private static extern void INTERNAL_SDL_ClearComposition();

		extension(SDL)
		{
			/// <summary>
			/// Dismisses the IME composition (SDL 2.0.22 and later).
			/// </summary>
			public static void SDL_ClearComposition()
			{
				INTERNAL_SDL_ClearComposition();
			}
		}
	}
}
