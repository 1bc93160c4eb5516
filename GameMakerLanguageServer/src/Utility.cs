/*
 * Small helpers for the server: a debug switch deciding whether stdio streams get wrapped and
 * which messages reach standard error, an HSV colour generator, HSV and RGB conversions, and a
 * minimal logger. Logger output passes through DebugLsp.WriteLine, so both Logger's Warning cutoff
 * and DebugLogLevel apply. HSVColourRandomizer turns its hue into a Colour through
 * ColourHelper.HsvToRgb.
 */
using Microsoft.Extensions.Logging;

namespace GameMakerLanguageServer {
    public class DebugLsp {
        /// <summary>
        /// Fixed at Warning with no setter, so WrapStream returns streams unwrapped and WriteLine
        /// drops anything below Warning.
        /// </summary>
        public static LogLevel DebugLogLevel { get; } = LogLevel.Warning;

        /// <summary>
        /// DebugStream is used only at Trace; at any other level the caller gets the same stream
        /// object back.
        /// </summary>
        public static Stream WrapStream(Stream stream) {
            if (DebugLogLevel != LogLevel.Trace) {
                return stream;
            }
            return new DebugStream(stream);
        }

        /// <summary>
        /// Goes to standard error because standard output carries the protocol stream.
        /// </summary>
        public static void WriteLine(LogLevel level, string s) {
            if (level >= DebugLogLevel) {
                Console.Error.WriteLine(s);
            }
        }
    }
}

namespace GameMakerLanguageServer.Utility {
    public struct HSV {
        public float hue;
        public float saturation;
        public float value;

        public HSV(float h, float s, float v) {
            hue = h;
            saturation = s;
            value = v;
        }
    }

    /// <summary>
    /// Hands out colours of fixed saturation and value whose hue steps by a constant offset from a
    /// random start, wrapping at 360 degrees.
    /// </summary>
    public class HSVColourRandomizer {
        const float sGoldenRatioConjugate = 222.49225f;
        Random m_colourRandomizer;
        float m_baseSaturation;
        float m_baseValue;
        float m_currentHue;

        //Seed of -1 is used to give a different seed each time, otherwise as expected.
        public HSVColourRandomizer(float _baseSaturation = 1f, float _baseValue = 1f, int _seed = -1) {
            m_baseSaturation = _baseSaturation;
            m_baseValue = _baseValue;

            m_colourRandomizer = (_seed == -1) ? new Random() : new Random(_seed);

            Reset();
        }

        public SolbeTec.Core.Utils.Colour NextColour() {
            // Example: from hue 300, adding 222.49225 gives 522.49225, which the modulo brings to
            // 162.49225.
            m_currentHue += sGoldenRatioConjugate;
            m_currentHue %= 360f;

            return ColourHelper.HsvToRgb(
                m_currentHue,
                m_baseSaturation,
                m_baseValue
            );
        }

        //Reset colours to generate, this might cause duplicate colours.
        public void Reset() {
            // Drawn from the same Random, so a seeded instance repeats the same sequence of
            // starting hues.
            m_currentHue = (float)m_colourRandomizer.NextDouble() * 360f;
        }
    }

    public class ColourHelper {
        /// <summary>
        /// Takes S and V as fractions where 1 is full, and wraps any angle into [0, 360) first;
        /// non-positive V gives black, and non-positive S gives grey at level V.
        /// </summary>
        public static SolbeTec.Core.Utils.Colour HsvToRgb(float h, float S, float V, float A = 1f) {
            while (h < 0) {
                h += 360;
            }

            while (h >= 360) {
                h -= 360;
            }

            float R = 0f, G = 0f, B = 0f;
            if (V > 0f) {
                if (S <= 0) {
                    R = V;
                    G = V;
                    B = V;
                }
                else {
                    // The hue wheel splits into six 60-degree sectors: i picks the sector and f
                    // the position inside it. Example: h=90, S=1, V=1 gives i=1, f=0.5, pv=0,
                    // qv=0.5, tv=0.5, so the result is R=0.5, G=1, B=0.
                    var hf = h / 60.0f;
                    var i = (int)Math.Floor(hf);
                    var f = hf - i;
                    var pv = V * (1 - S);
                    var qv = V * (1 - S * f);
                    var tv = V * (1 - S * (1 - f));
                    switch (i) {
                        case 0: // Red is the dominant color
                            R = V;
                            G = tv;
                            B = pv;
                            break;
                        case 1: // Green is the dominant color
                            R = qv;
                            G = V;
                            B = pv;
                            break;
                        case 2:
                            R = pv;
                            G = V;
                            B = tv;
                            break;
                        case 3: // Blue is the dominant color
                            R = pv;
                            G = qv;
                            B = V;
                            break;
                        case 4:
                            R = tv;
                            G = pv;
                            B = V;
                            break;
                        case 5: // Red is the dominant color
                            R = V;
                            G = pv;
                            B = qv;
                            break;
                        case 6:
                            R = V;
                            G = tv;
                            B = pv;
                            break;
                        case -1:
                            R = V;
                            G = pv;
                            B = qv;
                            break;
                        // Any other sector index falls back to grey at level V.
                        default:
                            R = V;
                            G = V;
                            B = V;
                            break;
                    }
                }
            }

            // Channels are clamped to [0, 1]; alpha passes through as given.
            return new SolbeTec.Core.Utils.Colour(Clamp(R), Clamp(G), Clamp(B), A);
        }

        //Clamp a value between 0 and 1
        private static float Clamp(float i) {
            return i < 0 ? 0 : i > 1 ? 1 : i;
        }

        /// <summary>
        /// Returns hue in degrees, or -1 for black, with saturation and value scaled to 0 to 100.
        /// Example: r=1, g=0, b=0.5 gives chroma 1 and (0 - 0.5) % 6 = -0.5, since the C# remainder
        /// keeps the sign; times 60 that is -30, which the final loop lifts to 330.
        /// </summary>
        public static HSV RgbToHsv(float r, float g, float b) {
            float hue, saturation, value;
            float min = Math.Min(r, Math.Min(g, b));
            float max = Math.Max(r, Math.Max(g, b));

            // value is maximum of RGB components
            value = max * 100f;

            // saturation and hue is calculated from chroma which is difference between max and min RGB value
            var chroma = max - min;

            // saturation is ratio of chroma to value
            if (max == 0f) {
                saturation = 0f;
                hue = -1f;
            }
            else {
                saturation = (chroma / max) * 100f;

                // hue is calculated based on which color is maximum
                if (chroma == 0f) {
                    hue = 0f;
                }
                else if (r == max) {
                    hue = ((g - b) / chroma) % 6f;
                }
                else if (g == max) {
                    hue = ((b - r) / chroma) + 2f;
                }
                else {
                    hue = ((r - g) / chroma) + 4f;
                }

                // convert to degrees
                hue *= 60f;

                // make sure it's not negative
                while (hue < 0f) {
                    hue += 360f;
                }
            }

            return new HSV(hue, saturation, value);
        }
    }
}

namespace GameMakerLanguageServer.Utility {
    /// <summary>
    /// Every instance behaves the same regardless of category; messages below Warning are discarded
    /// in Log even though IsEnabled reports every level as enabled.
    /// </summary>
    public sealed class Logger : ILogger {
        public static readonly LoggerFactory Factory = new();

        private Logger() { }

        public IDisposable BeginScope<TState>(TState state) {
            // Scopes are not tracked; a fresh empty disposable is returned so callers can still
            // dispose it.
            return new System.Reactive.Disposables.CompositeDisposable();
        }

        public bool IsEnabled(LogLevel logLevel) {
            return true;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
            if (logLevel < LogLevel.Warning) {
                return;
            }

            DebugLsp.WriteLine(logLevel, $"LOG: {formatter(state, exception)}");
        }

        public sealed class LoggerFactory : ILoggerFactory {
            public ILogger CreateLogger(string categoryName) {
                return new Logger();
            }

            public void AddProvider(ILoggerProvider provider) { }

            public void Dispose() { }
        }
    }
}
