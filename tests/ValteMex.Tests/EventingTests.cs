/*
 * Tests the Eventing6 wrappers. ForEachEvent writes the four events in Xml to a temporary file,
 * queries that file by path and steps through the results one handle at a time. For each event it
 * records either what a helper returns or the message of what it throws, so one list covers
 * success and failure. The variant test builds EventVariant values by hand, backed by unmanaged
 * memory from Marshal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ValteMex.Eventing;
using Xunit;
using Events = ValteMex.Eventing.Eventing6.Events;

namespace ValteMex.Tests
{
    public class EventingTests
    {
        private static readonly string LongMessage = new string('m', 1500);

        /// <summary>
        /// Each event covers one case. The first has an escaped ampersand that must come back
        /// unescaped, the second a long data entry and a long message, the third no message and the
        /// fourth no provider.
        /// </summary>
        private static readonly string[] Xml =
        {
            "<Event><System><Provider Name=\"Service Control Manager\"/><EventID>7036</EventID></System>"
                + "<RenderingInfo><Message>Spooler &amp; more started.</Message></RenderingInfo></Event>",
            "<Event><System><Provider Name='BigApp' Guid='{1}'/></System><EventData><Data>" + new string('x', 3000)
                + "</Data></EventData><RenderingInfo><Message>" + LongMessage + "</Message></RenderingInfo></Event>",
            "<Event><System><Provider Name=\"Quiet\"/></System></Event>",
            "<Event><System><EventID>1</EventID></System><RenderingInfo><Message>no provider</Message></RenderingInfo></Event>"
        };

        [Fact]
        public void RenderEventToXmlReturnsTheWholeEvent()
        {
            // Equality with Xml shows that every event renders whole and that the query returns
            // the events in file order.
            Assert.Equal(Xml, ForEachEvent(evt => Eventing6.RenderEventToXml(evt, Eventing6.RenderFlags.RenderEventXml)));
        }

        [Fact]
        public void FormatEventSourceAsTextReturnsTheProvider()
        {
            List<string> sources = ForEachEvent(Eventing6.FormatEventSourceAsText);
            Assert.Equal(new[] { "Service Control Manager", "BigApp", "Quiet" }, sources.GetRange(0, 3));
            // The fourth event has no Provider, so the helper throws, and its message is recorded
            // in place of a source.
            Assert.StartsWith("Expected variant type String (String), actual Null.", sources[3]);
        }

        [Fact]
        public void FormatEventAsTextReturnsTheMessageOrThrows()
        {
            List<string> messages = ForEachEvent(Eventing6.FormatEventAsText);
            Assert.Equal("Spooler & more started.", messages[0]);
            Assert.Equal(LongMessage, messages[1]);
            // The third event has no message to render, so FormatEventAsText throws.
            Assert.StartsWith("FormatMessage failed with error 15027", messages[2]);
            Assert.StartsWith("Expected variant type String (String), actual Null.", messages[3]);
        }

        [Fact]
        public void VariantToObjectConvertsTheListedTypes()
        {
            IntPtr text = Marshal.StringToHGlobalAuto("provider");
            IntPtr guid = Marshal.AllocHGlobal(16);
            var id = Guid.NewGuid();
            Marshal.Copy(id.ToByteArray(), 0, guid, 16);
            IntPtr sysTime = Marshal.AllocHGlobal(16);
            // The eight shorts follow SYSTEMTIME's order (year, month, day of week, day, hour,
            // minute, second, milliseconds), 16 bytes in all.
            Marshal.Copy(new short[] { 2026, 12, 0, 13, 10, 0, 0, 250 }, 0, sysTime, 8);
            try
            {
                var now = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Local);
                Assert.Equal("provider", Convert(Eventing6.EventVariantType.String, new Eventing6.EventVariant { StringVal = text }));
                Assert.Equal(-5, Convert(Eventing6.EventVariantType.Int32, new Eventing6.EventVariant { Int32Val = -5 }));
                Assert.Equal(ulong.MaxValue, Convert(Eventing6.EventVariantType.HexInt64, new Eventing6.EventVariant { UInt64Val = ulong.MaxValue }));
                Assert.Equal((ushort)7, Convert(Eventing6.EventVariantType.UInt16, new Eventing6.EventVariant { UInt16Val = 7 }));
                // Any nonzero Int32Val reads as true, so 2 gives true and 0 gives false.
                Assert.Equal(true, Convert(Eventing6.EventVariantType.Boolean, new Eventing6.EventVariant { Int32Val = 2 }));
                Assert.Equal(false, Convert(Eventing6.EventVariantType.Boolean, new Eventing6.EventVariant { Int32Val = 0 }));
                // ToFileTime turns the local time into a UTC file time, so this equality requires
                // VariantToObject to give local time back.
                Assert.Equal(now, Convert(Eventing6.EventVariantType.FileTime, new Eventing6.EventVariant { FileTimeVal = (ulong)now.ToFileTime() }));
                // SysTimeVal holds the address of the SYSTEMTIME buffer, not the time itself.
                Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0, 250), Convert(Eventing6.EventVariantType.SysTime, new Eventing6.EventVariant { SysTimeVal = (ulong)sysTime.ToInt64() }));
                Assert.Equal(id, Convert(Eventing6.EventVariantType.Guid, new Eventing6.EventVariant { GuidVal = guid }));
                // With the Array flag the result is null, even though UInt16 alone converts.
                Assert.Null(Convert(Eventing6.EventVariantType.Array | Eventing6.EventVariantType.UInt16, new Eventing6.EventVariant()));
            }
            finally
            {
                Marshal.FreeHGlobal(text);
                Marshal.FreeHGlobal(guid);
                Marshal.FreeHGlobal(sysTime);
            }
        }

        private static object Convert(Eventing6.EventVariantType type, Eventing6.EventVariant variant)
        {
            // The tag picks which field VariantToObject reads; each assertion above pairs one tag
            // with one field.
            variant.type = type;
            return Events.VariantToObject(variant);
        }

        /// <summary>
        /// Queries a file of the events above and gives, for each, what the helper returns or the
        /// message of what it throws.
        /// </summary>
        private static List<string> ForEachEvent(Func<Eventing6.SafeEventHandle, string> helper)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<Events>\n" + string.Join("\n", Xml) + "\n</Events>\n");
            var results = new List<string>();
            try
            {
                using (var query = new Eventing6.SafeEventHandle(Events.Query(IntPtr.Zero, file, "*", Eventing6.QueryFlags.QueryFilePath)))
                {
                    Assert.False(query.IsInvalid);
                    var handles = new IntPtr[1];
                    // Each call asks for one handle, and the loop ends the first time Next returns
                    // false.
                    while (Events.Next(query.Handle, 1, handles, 0, 0, out int returned))
                        using (var evt = new Eventing6.SafeEventHandle(handles[0]))
                        {
                            try
                            {
                                results.Add(helper(evt));
                            }
                            catch (Exception ex)
                            {
                                results.Add(ex.Message);
                            }
                        }
                    // Requires that the loop ended because the results ran out, not because Next
                    // failed.
                    Assert.Equal(Eventing6.Win32Error.ErrorNoMoreItems, Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // The file is deleted in finally, so it is removed even when an assertion fails.
                File.Delete(file);
            }
            return results;
        }
    }
}
