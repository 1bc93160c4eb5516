using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.User;

namespace SolbeTec.Plugins.AIAssistant;

internal class TestChatService : IAIChatService
{
    /// <summary>
    /// Canned replies for testing wrapping, code blocks and links; the fallback reply is built from
    /// the query itself.
    /// </summary>
    private static string markdownTest = "What do really long lines look like, do they wrap, or what happens then in this case?\n" +
                                         "Hello **Markdig**!\n" +
                                         "Hello again\n" +
                                         "- list one\n" +
                                         "- list two\n" +
                                         "- list three\n" +
                                         "- list four\n";

    private static string markdownCodeTest = "here is a code block\n" +
                                             "````\nvar bobbins = 'hello!';\nshow_debug_message(\"this is a long line of text to test horizontal scroll which is proving troublesome\" );\nforeach(var thing in stuff)\n{\n\t//do something here\n\t//do something here\n\t//do something here\n}\n//this is the last line of code\n````\n" +
                                             "this part should be plain text.\nDid that work?\n";

    private static string markdownLinkTest = "Here's an example link : [click here](https://www.google.com/)";

    public string FriendlyName => "TestBot";

    public string Id => "TestBot_1.0";

    public bool IsPremium => false;
    public bool IsLocal => true;

    /// <summary>
    /// The caller gets the response object before any content is written; the content arrives on a
    /// thread-pool thread.
    /// </summary>
    public AIResponse SendQuery(string _query, AIQueryResponse _callback)
    {
        var ret = new AIResponse(_query);

        // write a response to the stream, then delay a moment
        Task.Run(() =>
        {
            var resBuilder = new StringBuilder();

            // "link" is checked before "code", so a query containing both gets the link reply.
            if (_query.Contains("link", StringComparison.OrdinalIgnoreCase))
            {
                resBuilder.Append(markdownLinkTest);
            }
            else if (_query.Contains("code", StringComparison.OrdinalIgnoreCase))
            {
                resBuilder.Append(markdownCodeTest);
            }
            else
            {
                resBuilder.AppendFormat("Hi! I'm {0}\nYour query '{1}' at {2} was very interesting\nSorry I have nothing to say about that\n", FriendlyName, _query, DateTime.Now.ToString());
            }

            var res = resBuilder.ToString();

            {
                // Disposing the writer flushes the text into ret.Result and, with this
                // constructor, closes that stream before State and Answer are set.
                using (var stream = new StreamWriter(ret.Result, Encoding.UTF8))
                {
                    stream.Write(res);
                }

                ret.State = AIResponseState.Success;
                ret.Answer = res;
            }

            // some work
            var counter = 10;

            // Ten 100 ms sleeps, about one second at most; the loop ends early once the response
            // is cancelled, but the callback still runs with true either way.
            while (--counter >= 0 && !ret.Cancelled)
            {
                Thread.Sleep(100);
            }

            // all done
            _callback.Invoke(ret, true);
        });

        return ret;
    }
}
