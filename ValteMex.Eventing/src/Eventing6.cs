namespace ValteMex.Eventing
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.ComponentModel;

    public class Eventing5
    {
    }
    /// <summary>
    /// Helpers for rendering and formatting Windows event log events.
    /// </summary>
    public class Eventing6
    {
        /// <summary>
        /// Returns the XML string for the given event handle.
        /// </summary>
        /// <param name="evt"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public static string RenderEventToXml(SafeEventHandle evt, RenderFlags flags)
        {
            // bufferSize starts at 0 so that the first Render call only probes the size. With a
            // zero-sized buffer it fails with ERROR_INSUFFICIENT_BUFFER and puts the needed byte
            // count in bufferUsed. The second call then renders into a buffer of that size.
            int bufferSize = 0;
            int bufferUsed = 0;
            int propertyCount = 0;
            StringBuilder buffer = new StringBuilder(bufferSize);

            bool result = Events.Render(IntPtr.Zero, evt.Handle, flags,
                                            bufferSize, buffer, out bufferUsed, out propertyCount);
            // The last error must be read straight after the native call, before any other call
            // declared with SetLastError can replace it. Only ERROR_INSUFFICIENT_BUFFER leads to a
            // retry. Any other failure goes straight to the throw below.
            if (!result && Win32Error.ErrorInsufficientBuffer == Marshal.GetLastWin32Error())
            {
                // bufferUsed from EvtRender is a byte count, while StringBuilder.Length counts
                // characters. Setting Length to the byte count gives the builder twice the room
                // the XML needs. For example, 500 characters plus the terminator report 1002
                // bytes, and the builder gets 1002 characters (2004 bytes). The added characters
                // are '\0', and the copy back from the native call stops at the first terminator.
                buffer.Length = bufferUsed;
                bufferSize = bufferUsed;
                result = Events.Render(IntPtr.Zero, evt.Handle, flags,
                                                bufferSize, buffer, out bufferUsed, out propertyCount);
            }
            // This catches both a failed first call with another error and a failed retry.
            if (!result)
            {
                // The thrown type is a plain Exception, and Win32Exception is used only to turn
                // the error code into text. Callers cannot catch Win32Exception here. They have to
                // inspect the message instead.
                System.ComponentModel.Win32Exception except = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                throw new Exception(String.Format("Render failed with error {0}, {1}.",
                    Marshal.GetLastWin32Error().ToString(),
                    except.Message));
            }
            // The builder holds the rendered XML, and the padding characters past the terminator
            // are not part of the returned string.
            return buffer.ToString();
        }

        /// <summary>
        /// Renders an event to the current language display text of the message.
        /// </summary>
        /// <param name="evt"></param>
        /// <returns></returns>
        public static string FormatEventAsText(SafeEventHandle evt)
        {
            string content = "";

            // Each XPath selects one value to render. EvtRender returns the variants in the same
            // order as this array, so the provider name is variant 0.
            String[] valuePath = new String[] { "Event/System/Provider/@Name" };
            // This must equal valuePath.Length. The native call reads this many string pointers
            // from the marshaled array.
            uint valuePathCount = 1;

            ////////////////////////////////////////////////////////////////////
            // Call EvtCreateRenderContext to format variant data as a set.
            //
            // With EvtRenderValues(), this data returned by EvtCreateRenderContext 
            // call can be examined to determine data re the event.
            //
            ////////////////////////////////////////////////////////////////////
            int width = 1024;
            int bufferUsed = 0;
            int valueCount = 0;
            IntPtr buffer = IntPtr.Zero;
            bool result = false;

            //
            // Call EvtCreateRenderContext to formt variant data as a set.
            //
            IntPtr valueRenderContext = Events.CreateRenderContext(valuePathCount, valuePath, RenderContextFlags.RenderContextValues);
            // On failure the function returns zero and sets the last error. Nothing has been
            // allocated or wrapped yet, so there is nothing to release before throwing.
            if (valueRenderContext == IntPtr.Zero)
            {
                System.ComponentModel.Win32Exception except = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                throw new Exception(String.Format("CreateRenderContext failed with error {0}, {1}.",
                    Marshal.GetLastWin32Error().ToString(),
                    except.Message));
            }

            ////////////////////////////////////////////////////////////////////
            // Allocate array of variant properties.
            //
            // Call EvtRender with EvtRenderEventValues flag to get array of 
            // variant properties holding the event provider name.
            //
            ////////////////////////////////////////////////////////////////////
            buffer = Marshal.AllocHGlobal(width);
            if (buffer == IntPtr.Zero)
            {
                throw new Exception("Failed to allocate space for rendered data.");
            }

            // The render context is needed only for the RenderValues calls. Wrapping it here
            // closes it with EvtClose when the block ends, whether or not a call inside throws.
            using (SafeEventHandle contextHandle = new SafeEventHandle(valueRenderContext))
            {
                // Using RenderEventValues with a values context fills the buffer with one variant
                // per path, followed by the data they point to. valueCount receives the number of
                // variants, which is 1 here.
                result = Events.RenderValues(contextHandle.Handle, evt.Handle, RenderFlags.RenderEventValues,
                                                width, buffer, out bufferUsed, out valueCount);

                //
                // Retry with sufficient buffer size.
                //
                if (!result && Win32Error.ErrorInsufficientBuffer == Marshal.GetLastWin32Error())
                {
                    // The old block is freed before the larger one is allocated, because nothing
                    // refers to it any more. bufferUsed holds the byte count the first call
                    // reported as required.
                    Marshal.FreeHGlobal(buffer);
                    // The new block must hold everything the render writes: the variant array and
                    // the string data that pointer members refer to. The StringVal read below
                    // points into this same block, so it must stay allocated until VariantToObject
                    // has copied the string into a managed one. As a rough example, one 16-byte
                    // variant plus a 30-character name stored as 31 UTF-16 units needs about 16 +
                    // 62 = 78 bytes.
                    buffer = Marshal.AllocHGlobal(bufferUsed);

                    if (buffer == IntPtr.Zero)
                    {
                        throw new Exception("Failed to allocate space for rendered data.");
                    }
                    // width follows the new allocation, so the retry passes the real size of the
                    // buffer it writes into.
                    width = bufferUsed;
                    result = Events.RenderValues(contextHandle.Handle, evt.Handle, RenderFlags.RenderEventValues,
                                                    width, buffer, out bufferUsed, out valueCount);
                }
            }
            if (!result)
            {
                // The buffer is freed before throwing, because nothing else holds the pointer.
                Marshal.FreeHGlobal(buffer);
                System.ComponentModel.Win32Exception except = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                throw new Exception(String.Format("RenderValues failed with error {0}, {1}.",
                    Marshal.GetLastWin32Error().ToString(),
                    except.Message));
            }

            ////////////////////////////////////////////////////////////////////
            // Publisher ID property is expected to be at index 0 of variants 
            // returned (since the valuePathCount is 1).
            // 
            // Variant indices are in the same order as valuePath indices.
            //
            // Internal structure offsets:
            // Type offset = 12
            // String offset = 0
            // 
            // Check the variant type to ensure that it is as expected (since value 0 should be a string).
            //
            // For more details, see the list of internal structures with offsets under 
            // the Event Schema Types topic at http://msdn.microsoft.com/en-us/library/bb399427.aspx#_Internal_Structures
            ////////////////////////////////////////////////////////////////////
            EventVariant var = (EventVariant)Marshal.PtrToStructure(buffer, typeof(EventVariant));

            //
            // Ensure that the value is a unicode string. Should receive EventVariantType.String.
            // 
            if (EventVariantType.String != var.type)
            {
                // The buffer is freed here because the throw skips the free further down.
                Marshal.FreeHGlobal(buffer);
                // Only a String variant is accepted. A provider name that the path did not find
                // comes back as a Null variant and also ends here.
                throw new Exception(String.Format("Expected variant type {0} (String), actual {1}.",
                                        EventVariantType.String, var.type));
            }

            //
            // Convert buffer data to correct object.
            //
            object publisherIdObject = Events.VariantToObject(var);

            //
            // Free memory of buffer.
            //
            Marshal.FreeHGlobal(buffer);

            ////////////////////////////////////////////////////////////////////
            // Open publisher metadata for use with EvtFormatMessage under the current 
            // default locale.  The publisher metadata provides access to the event message template
            // for generic string resource substitution.
            //
            // The string returned by EvtFormatMessage is in the language associated  
            // with the current default locale. The EvtOpenPublisherMetadata 
            // function marshals the string to the language encoding associated with the 
            // current default locale when it formats message. 
            // You can specify a language-only locale such as "en" or 
            // a language–country/region locale such as "en–US" .
            //
            ////////////////////////////////////////////////////////////////////

            IntPtr pubMetaDataHandle = Events.OpenPublisherMetadata(IntPtr.Zero, publisherIdObject.ToString(), null,
                                                                Convert.ToInt32(Events.GetSystemDefaultLangID()), 0);
            // EvtOpenPublisherMetadata returns zero if it cannot open the provider's metadata, for
            // example when no provider of that name is registered on this computer. The locale
            // passed is the system default LANGID widened to int. A LANGID with sort ID 0 is also
            // a valid LCID, so 0x0409 goes through as 1033.
            if (IntPtr.Zero == pubMetaDataHandle)
            {
                System.ComponentModel.Win32Exception except = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                throw new Exception(String.Format("OpenPublisherMetadata failed with error {0}, {1}.",
                    Marshal.GetLastWin32Error().ToString(),
                    except.Message));
            }
            ////////////////////////////////////////////////////////////////////
            // Use the EvtFormatMesage API to format message from event instance.
            ////////////////////////////////////////////////////////////////////
            using (SafeEventHandle metaDataHandle = new SafeEventHandle(pubMetaDataHandle))
            {
                // EvtFormatMessage measures its buffer and bufferUsed in characters, not bytes.
                // The capacity given here and the width passed on the call are therefore both
                // character counts. width is still 1024 here unless the RenderValues retry above
                // replaced it with that call's byte size; either value only serves as a first
                // guess.
                StringBuilder eventMessage = new StringBuilder(width);
                // A message ID of 0 and a value count of 0 are used with FormatMessageEvent. The
                // message is then taken from the event instance, together with its own insertion
                // values.
                result = Events.FormatMessage(pubMetaDataHandle, evt.Handle,
                                            0, 0, buffer, FormatMessageFlags.FormatMessageEvent, width, eventMessage, out bufferUsed);
                // Only ERROR_INSUFFICIENT_BUFFER is retried. Any other error, such as a message
                // that cannot be found for this publisher, ends in the throw below.
                if (!result && Win32Error.ErrorInsufficientBuffer == Marshal.GetLastWin32Error())
                {
                    // bufferUsed here is the required size in characters, including the
                    // terminator. Setting Length pads the builder with '\0' so that its capacity
                    // is at least the size passed on the retry. For example, a 1500-character
                    // message reports 1501, and the builder grows to 1501 characters.
                    eventMessage.Length = bufferUsed;
                    width = bufferUsed;
                    result = Events.FormatMessage(pubMetaDataHandle, evt.Handle,
                                                    0, 0, IntPtr.Zero, FormatMessageFlags.FormatMessageEvent, width, eventMessage, out bufferUsed);
                }
                // This covers both a failed first call with another error and a failed retry.
                if (!result)
                {
                    System.ComponentModel.Win32Exception except = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception(String.Format("FormatMessage failed with error {0}, {1}.",
                        Marshal.GetLastWin32Error().ToString(),
                        except.Message));
                }
                // content starts empty, so this returns just the formatted message.
                content = content + eventMessage.ToString();
            }
            // This method either returns a string or throws, so the result is never null.
            return content;
        }

        public static string FormatEventSourceAsText(SafeEventHandle evt)
        {
            string content = "";

            String[] valuePath = new String[] { "Event/System/Provider/@Name" };
            uint valuePathCount = 1;

            ////////////////////////////////////////////////////////////////////
            // Call EvtCreateRenderContext to format variant data as a set.
            //
            // With EvtRenderValues(), this data returned by EvtCreateRenderContext 
            // call can be examined to determine data re the event.
            //
            ////////////////////////////////////////////////////////////////////
            int width = 1024;
            int bufferUsed = 0;
            int valueCount = 0;
            IntPtr buffer = IntPtr.Zero;
            bool result = false;

            //
            // Call EvtCreateRenderContext to formt variant data as a set.
            //
            IntPtr valueRenderContext = Events.CreateRenderContext(valuePathCount, valuePath, RenderContextFlags.RenderContextValues);
            if (valueRenderContext == IntPtr.Zero)
            {
                System.ComponentModel.Win32Exception except = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                throw new Exception(String.Format("CreateRenderContext failed with error {0}, {1}.",
                    Marshal.GetLastWin32Error().ToString(),
                    except.Message));
            }

            ////////////////////////////////////////////////////////////////////
            // Allocate array of variant properties.
            //
            // Call EvtRender with EvtRenderEventValues flag to get array of 
            // variant properties holding the event provider name.
            //
            ////////////////////////////////////////////////////////////////////
            buffer = Marshal.AllocHGlobal(width);
            if (buffer == IntPtr.Zero)
            {
                throw new Exception("Failed to allocate space for rendered data.");
            }
            // Same pattern as above: the context is closed with EvtClose when the block ends,
            // including when an exception is thrown inside it.
            using (SafeEventHandle contextHandle = new SafeEventHandle(valueRenderContext))
            {
                result = Events.RenderValues(contextHandle.Handle, evt.Handle, RenderFlags.RenderEventValues,
                                                width, buffer, out bufferUsed, out valueCount);

                //
                // Retry with sufficient buffer size.
                //
                if (!result && Win32Error.ErrorInsufficientBuffer == Marshal.GetLastWin32Error())
                {
                    // The smaller block is freed first. The retry gets a block of the byte count
                    // reported in bufferUsed, which includes the string data the variant points
                    // to.
                    Marshal.FreeHGlobal(buffer);
                    buffer = Marshal.AllocHGlobal(bufferUsed);

                    if (buffer == IntPtr.Zero)
                    {
                        throw new Exception("Failed to allocate space for rendered data.");
                    }
                    // width must match the new allocation so the retry does not report a larger
                    // buffer than it has.
                    width = bufferUsed;
                    result = Events.RenderValues(contextHandle.Handle, evt.Handle, RenderFlags.RenderEventValues,
                                                    width, buffer, out bufferUsed, out valueCount);
                }
            }
            if (!result)
            {
                // Nothing else holds the buffer pointer at this point, so it is freed before the
                // throw.
                Marshal.FreeHGlobal(buffer);
                System.ComponentModel.Win32Exception except = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                throw new Exception(String.Format("RenderValues failed with error {0}, {1}.",
                    Marshal.GetLastWin32Error().ToString(),
                    except.Message));
            }

            ////////////////////////////////////////////////////////////////////
            // Publisher ID property is expected to be at index 0 of variants 
            // returned (since the valuePathCount is 1).
            // 
            // Variant indices are in the same order as valuePath indices.
            //
            // Internal structure offsets:
            // Type offset = 12
            // String offset = 0
            // 
            // Check the variant type to ensure that it is as expected (since value 0 should be a string).
            //
            // For more details, see the list of internal structures with offsets under 
            // the Event Schema Types topic at http://msdn.microsoft.com/en-us/library/bb399427.aspx#_Internal_Structures
            ////////////////////////////////////////////////////////////////////
            EventVariant var = (EventVariant)Marshal.PtrToStructure(buffer, typeof(EventVariant));

            //
            // Ensure that the value is a unicode string. Should receive EventVariantType.String.
            // 
            if (EventVariantType.String != var.type)
            {
                // The throw skips the later free, so the buffer is released here.
                Marshal.FreeHGlobal(buffer);
                throw new Exception(String.Format("Expected variant type {0} (String), actual {1}.",
                                        EventVariantType.String, var.type));
            }

            //
            // Convert buffer data to correct object.
            //
            object publisherIdObject = Events.VariantToObject(var);

            //
            // Free memory of buffer.
            //
            Marshal.FreeHGlobal(buffer);
            // publisherIdObject is already a managed copy of the name, so freeing the render
            // buffer just before this line does not affect it.
            content = content + publisherIdObject.ToString();
            return content;
        }

        /// <summary>
        /// Win32 common error codes.
        /// </summary>
        public class Win32Error
        {
            /// <summary>
            /// The operation completed successfully.
            /// </summary>
            public const int ErrorSuccess = 0;

            /// <summary>
            /// Not enough storage is available to complete this operation.
            /// </summary>
            public const int ErrorOutOfMemory = 14;

            /// <summary>
            /// The data area passed to a system call is too small.
            /// </summary>
            public const int ErrorInsufficientBuffer = 122;

            /// <summary>
            /// EvtNext, EvtNextPublisherId, EvtNextChannelPath and the metadata enumerators report
            /// that the list is exhausted by failing with this code. A loop over them should stop
            /// on this code and treat any other failure as an error.
            /// </summary>
            public const int ErrorNoMoreItems = 259;
        }

        /// <summary>
        /// EventLog Wrapper classes.
        /// </summary>
        public class Events
        {
            #region handles
            /// <summary>
            /// Closes an open event handle.
            /// </summary>
            /// <param name="eventHandle"></param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtClose", SetLastError = true)]
            public static extern bool CloseHandle(IntPtr eventHandle);

            #endregion handles

            #region wevtapiwrappers

            /// <summary>
            /// Allows for queries against an active event log that can receive new events, against an
            /// archived event log, or direct queries against log files.
            /// </summary>
            /// <param name="query"></param>
            /// <param name="flags"></param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtQuery", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr Query(IntPtr session, [MarshalAs(UnmanagedType.LPWStr)] String path,
                [MarshalAs(UnmanagedType.LPWStr)] String query, QueryFlags flags);

            /// <summary>
            /// The events array receives up to batchSize event handles, and returned gives how many
            /// were written. Each of those handles must later be closed with EvtClose, for example
            /// by wrapping it in SafeEventHandle. The timeout is in milliseconds, and flags must be
            /// zero.
            /// </summary>
            [DllImport("wevtapi.dll", EntryPoint = "EvtNext", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool Next(IntPtr resultSet, int batchSize,
                    [MarshalAs(UnmanagedType.LPArray), Out] IntPtr[] events,
                    int timeout, int flags, out int returned);

            /// <summary>
            /// “Skips to” the specified event in a query result set or the specified event in a subscription.
            /// </summary>
            /// <param name="resultSet"></param>
            /// <param name="pos"></param>
            /// <param name="bookmark"></param>
            /// <param name="timeout"></param>
            /// <param name="flags"></param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtSeek", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool SeekToEvent(IntPtr queryHandle, long pos, IntPtr bookMarkToSet, int timeOut,
                [MarshalAs(UnmanagedType.I4)] SeekFlags flags);

            /// <summary>
            /// The EvtCreateRenderContext function creates a handle to a render context that specifies the information to use
            /// when rendering an event.
            /// 
            /// This handle is useful in future calls while rendering each event using values specified 
            /// when creating this context such as only rendering system properties, 
            /// or only the specified provider-defined properties. 
            /// 
            /// Include syntax from wesptiapi.h:
            ///HANDLE EvtCreateRenderContext(
            ///  DWORD ValuePathsCount,
            ///  LPCWSTR* ValuePaths,
            ///  DWORD Flags
            ///   );
            /// </summary>
            /// <param name="ValuePathsCount">
            /// The number of strings that the ValuePaths parameter specifies. 
            /// if flags specifies RenderContextUser or RenderContextSystem, set this parameter to zero.</param>
            /// <param name="ValuePaths">
            /// Specifies which XML property values to return when you call the EvtRender method. 
            /// Pass this parameter only if the 
            /// Flags parameter is set to RenderContextValues; 
            /// otherwise, set this parameter to null. 
            /// This parameter is an array of wide-character, null-terminated strings that are specified in an 
            /// XPath notation.See . 
            /// The array has ValuePathsCount elements.</param>
            /// <param name="flags">
            /// Indicates whether to render system properties, user properties (included in a user data element), 
            /// or provider-defined properties (specified in the event).
            /// 0x00000000 : Instructs the rendering API to use the ValuePaths property or queryâ€“based paths 
            /// that are supplied in this call and ignore any supplied bookmark. 
            /// In this case, if any bookmark is supplied when calling EvtRender, 
            /// only event data is rendered, and no bookmark is included in the output.
            /// 0x00000001 : Instructs the rendering API to use the system properties context of the event (for example: _ProcessID_). 
            /// This is the most eficient way to ask for _ProcessID_ and _ThreadID_, and other system properties.
            /// 0x00000002 : Instructs the rendering API to select all event data properties for the rendering context.
            ///</param>
            /// <returns>
            /// If the function succeeds, it returns a handle to a render context that you can pass 
            /// to the EvtRender function to get the event data you are looking for.
            /// </returns>
            /// 
            [DllImport("wevtapi.dll", EntryPoint = "EvtCreateRenderContext", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr CreateRenderContext(uint countOfValues, string[] valuePaths,
                                                                RenderContextFlags flags);

            /// <summary>
            /// Renders an event as an XML string.
            /// </summary>
            /// <param name="context"></param>
            /// <param name="eventHandle"></param>
            /// <param name="flags"></param>
            /// <param name="bufferSize"></param>
            /// <param name="buff"></param>
            /// <param name="bufferUsed"></param>
            /// <param name="count"></param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtRender", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool Render(IntPtr context, IntPtr eventHandle,
                                                RenderFlags flags, int bufferSize,
                                                [MarshalAs(UnmanagedType.LPWStr), Out] System.Text.StringBuilder buff,
                                                out int bufferUsed, out int count);

            /// <summary>
            /// Renders the values selected by a render context into a buffer of variants.
            /// </summary>
            /// <param name="context"></param>
            /// <param name="eventHandle"></param>
            /// <param name="flags"></param>
            /// <param name="bufferSize"></param>
            /// <param name="values"></param>
            /// <param name="bufferUsed"></param>
            /// <param name="valueCount"></param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtRender", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool RenderValues(IntPtr context, IntPtr eventHandle,
                                                RenderFlags flags, int bufferSize,
                                                IntPtr values,
                                                out int bufferUsed, out int valueCount);

            /// <summary>
            /// Formats a message string.
            ///  This function matches the type and number of parameters to the format specifiers in the message string, inserts the parameters into the string, and then formats the message based on the language associated with the specified locale.
            /// You use this function to format messages returned by EvtQuery, EvtSubscribe, or EvtNext.You can also use this function to format a message defined in another binary file or formatted in an XML document. If the message string contains parameter substitution strings(e.g. %1), use Values to specify an array of strings to insert in place of the substitution strings.
            /// </summary>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtFormatMessage", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool FormatMessage(IntPtr publisherMetadata, IntPtr eventHandle,
                    int messageId, int valueCount, IntPtr values, FormatMessageFlags flags, int bufferSize,
                        [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder buffer, out int bufferUsed);

            /// <summary>
            /// The EvtOpenPublisherEnum function opens an enumerator to access all event publishers registered 
            /// on the computer. This enumerator is used with the EvtNextPublisherId function to access identifiers
            /// for each publisher.
            /// 
            /// Include sytax from winevt.h:
            /// EVT_HANDLE EvtOpenPublisherEnum( EVT_HANDLE Session, DWORD Flags );
            /// </summary>
            /// <param name="session">
            /// A handle to a remote computer that you want to query. This parameter can be NULL to query
            /// the local machine. For more information, see EvtOpenSession and Accessing Remote
            /// Computers.
            /// </param>
            /// <param name="flags">Reserved for future use. This parameter must be zero.</param>
            /// <returns>
            /// If the function succeeds, it returns a handle to the enumerator.To close this handle,
            /// call the EvtClose function.
            /// 
            /// If the function fails or the enumerator is empty, it returns NULL. To get extended error information, call GetLastError.If the enumerator is empty, GetLastError returns ERROR_NO_MORE_ITEMS.
            /// </returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtOpenPublisherEnum", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr OpenPublisherEnum(IntPtr session, uint flags);

            /// <summary>
            /// The EvtNextPublisherId function returns a publisher name for a publisher registered on this computer.
            /// 
            /// Include syntax from winevt.h:
            /// 
            /// BOOL WINAPI EvtNextPublisherId ( _In_ EVT_HANDLE PublisherEnum,
            ///                                  _In_ DWORD BufferSize,
            ///                                  _Out_opt_ LPWSTR PublisherIdBuffer,
            ///                                  _Out_ PDWORD PublisherIdBufferUsed );
            /// </summary>
            /// <param name="publisherEnum">
            /// Handle to an event publisher enumerator that was returned from the EvtOpenPublisherEnum function.
            /// To close this handle, call the EvtClose function.
            /// </param>
            /// <param name="bufferSize">The size, in bytes, of the PublisherIdBuffer buffer.</param>
            /// <param name="publisherIdBuffer">
            /// A pointer to a buffer that receives the publisher name, but only if the buffer is large enough.
            /// The EvtNextPublisherId function populates the structure with a null-terminated string.
            /// This parameter can be NULL.
            /// </param>
            /// <param name="bufferRequired">
            ///     A pointer to a value that receives the size, in bytes, of the </param>publisherIdBuffer 
            ///     or the required buffer size, in bytes, if the buffer size is not large enough.
            /// </param>
            /// <returns>
            /// The function succeeded. A successful call does not mean that there are more items to iterate.
            /// You are done iterating when the function fails and GetLastError returns
            /// ERROR_NO_MORE_ITEMS.
            /// </returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtNextPublisherId", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool NextPublisherId(IntPtr publisherEnum, int bufferSize,
               [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder publisherIdBuffer,
                                                                 out int bufferUsed);

            /// <summary>
            /// The EvtOpenPublisherMetadata function opens a handle to a resource bundle for the specified
            /// publisher. This bundle contains message strings, message files, message identifiers,and information about the tasks, opcodes, levels and keywords defined by the publisher.
            /// 
            /// Include syntax from wesptiapi.h:
            ///  EVT_HANDLE EvtOpenPublisherMetadata( EVT_HANDLE  Session,
            ////                             LPCWSTR PublisherIdentity,
            ///                             LPCWSTR LogFilePath
            ///                             IN OPTIONAL LCID Locale,
            ///                             DWORD  Flags );
            /// </summary>
            /// <param name="session">
            /// A handle to a remote computer. This parameter can be NULL to indicate the local computer.
            /// For more information, see EvtOpenSession.
            /// </param>
            /// <param name="publisherIdentity">
            /// A unique identifier for a provider instance. This parameter must correspond to an event provider, such as an event source reported on the System channel, an event in the logfile passed in 
            /// </param>LogFilePath, or a custom identifier that provides access to resource files and message IDs without having direct resource context.
            /// <param name="logFilePath">
            /// The full path of an event log file. If the specified path is NULL, the function uses the
            /// default log file for the publisher, which requires the correct permissions. For more
            /// information on log files, see Native Event Log File Format.
            /// </param>
            /// <param name="locale">
            /// The language-neutral identifier (LCID) associated with the message strings and
            /// descriptive strings in the resource bundle. If Locale is NULL, the user’s currently
            /// preferred language is selected. For supported values, see Locale Identifier Conventions
            /// (http://msdn2.microsoft.com/en-US/library/39cwe7zf.aspx).
            /// </param>
            /// <param name="flags">
            /// Reserved for future use. This parameter must be zero.
            /// If this parameter is zero and the publisher has a manifest registered on the computer,
            /// the function will use the manifest to determine the resource files and messages
            /// available to publish the event. If the locale for the manifest message table does not
            /// match the Locale parameter setting, the function retrieves messages that match the
            /// Locale setting from the message files registered for the provider.
            /// If the publisher does not have a manifest registered on the computer, the function
            /// uses the provider configuration registry information to determine the resource files
            /// and message identifers available for the publisher.
            /// To view the Locale setting, use the EvtGetPublisherMetadataProperty function with
            /// the EvtPublisherMetadataPublisherMessageID or
            /// EvtPublisherMetadataPublisherMessageID property identifier.
            /// </param>
            /// <returns>
            /// If the function succeeds, it returns a handle to the resource bundle for the specified
            /// publisher. To close this handle, call the EvtClose function.
            /// If the function fails, it returns NULL. When the provider cannot load resources for an
            /// event or event value (task, level, opcode, keyword), it metadata APIs must return NULL
            /// and set the last error code to ERROR_EVT_MESSAGE_NOT_FOUND or ERROR_RESOURCE_NAME_NOT_FOUND as appropriate, 
            /// which correspond respectively to MessageID and ResourceID, MessageFilePath and ResourceFilePath separately.
            /// To get extended error information, call GetLastError.
            /// </returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtOpenPublisherMetadata", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr OpenPublisherMetadata(IntPtr session,
                [MarshalAs(UnmanagedType.LPWStr)] String publisherIdentity,
                [MarshalAs(UnmanagedType.LPWStr)] String logfilePath, int locale, uint flags);

            /// <summary>
            /// The EvtGetPublisherMetadataProperty function retrieves information about the publisher.
            /// </summary>
            /// <param name="publisherMetadata">
            /// Handle to the resource bundle to query. This handle is returned
            /// from calling EvtOpenPublisherMetadata.
            /// </param>
            /// <param name="propertyId">
            /// The identifier of the publisher metadata property you want to
            /// retrieve.
            /// </param>
            /// <param name="flags">Reserved for future use. This parameter must be zero.</param>
            /// <param name="publiserMetadaPropertyBufferSize">
            /// The size, in bytes, of the publisherMetadataPropertyBuffer buffer. If the return value is less than bufferRequired, the call failed because the buffer is not large enough. 
            /// For inline structures like EVT_VARIANT and EVT_OPCODE_METADATA, this size is not checked and the caller is assumed to allocated a buffer of the correct size. 
            /// For reference structures like EVT_OBJECT_ARRAY_PROPERTY_HANDLE, the size does determine whether to fail with ERROR_INSUFFICIENT_BUFFER.
            /// </param>
            /// <param name="publisherMetadataPropertyBuffer">
            /// A pointer to a buffer that receives the information about the requested
            /// property, but only if the buffer is large enough. If the buffer is not large enough, no information is written to the buffer.
            /// </param>
            /// <param name="bufferRequired">
            /// Pointer to a value that receives the size, in bytes, of the required buffer. See parameter size.
            /// If the data type of the value returned in </param> publisherMetadataPropertyBuffer
            /// is EVT_HANDLE, you must call the EvtClose function to close the handle.
            /// If the data type of the value returned in </param> publisherMetadataPropertyBuffer is EVT_OBJECT_ARRAY_PROPERTY_HANDLE, you must call the
            /// EvtGetObjectArraySize function to get the number of elements in the array. Then you
            /// must call the EvtGetObjectArrayProperty function to get the value of each element
            /// in the array. When you no longer need the array, you must call the EvtClose function to
            /// close the handle.
            /// If the return value is zero and GetLastError returns ERROR_INVALID_PARAMETER or
            /// ERROR_INSUFFICIENT_BUFFER, the publishers version0 manifest is not available because it is corrupt. In this case, the API will attempt to fill in defaults for message, help link, channel reference, and parameter file properties. All other properties will be NULL.
            /// </param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtGetPublisherMetadataProperty", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool GetPublisherMetadataProperty(IntPtr publisherMetadata,
                [MarshalAs(UnmanagedType.I4)] PublisherMetadataPropertyID propertyId, uint flags,
                                            int bufferSize, out EventVariant publisherMetadataPropertyVariant,
                                                                            out int bufferUsed);

            /// <summary>
            /// The EvtGetPublisherMetadataProperty function retrieves information about the publisher.
            /// </summary>
            /// <param name="publisherMetadata">
            /// Handle to the resource bundle to query. This handle is returned
            /// from calling EvtOpenPublisherMetadata.
            /// </param>
            /// <param name="propertyId">
            /// The identifier of the publisher metadata property you want to
            /// retrieve.
            /// </param>
            /// <param name="flags">Reserved for future use. This parameter must be zero.</param>
            /// <param name="publiserMetadaPropertyBufferSize">
            /// The size, in bytes, of the publisherMetadataPropertyBuffer buffer. If the return value is less than bufferRequired, the call failed because the buffer is not large enough. 
            /// For inline structures like EVT_VARIANT and EVT_OPCODE_METADATA, this size is not checked and the caller is assumed to allocated a buffer of the correct size. 
            /// For reference structures like EVT_OBJECT_ARRAY_PROPERTY_HANDLE, the size does determine whether to fail with ERROR_INSUFFICIENT_BUFFER.
            /// </param>
            /// <param name="publisherMetadataPropertyBuffer">
            /// A pointer to a buffer that receives the information about the requested
            /// property, but only if the buffer is large enough. If the buffer is not large enough, no information is written to the buffer.
            /// </param>
            /// <param name="bufferRequired">
            /// Pointer to a value that receives the size, in bytes, of the required buffer. See parameter size.
            /// If the data type of the value returned in </param> publisherMetadataPropertyBuffer
            /// is EVT_HANDLE, you must call the EvtClose function to close the handle.
            /// If the data type of the value returned in </param> publisherMetadataPropertyBuffer is EVT_OBJECT_ARRAY_PROPERTY_HANDLE, you must call the
            /// EvtGetObjectArraySize function to get the number of elements in the array. Then you
            /// must call the EvtGetObjectArrayProperty function to get the value of each element
            /// in the array. When you no longer need the array, you must call the EvtClose function to
            /// close the handle.
            /// If the return value is zero and GetLastError returns ERROR_INVALID_PARAMETER or
            /// ERROR_INSUFFICIENT_BUFFER, the publishers version0 manifest is not available because it is corrupt. In this case, the API will attempt to fill in defaults for message, help link, channel reference, and parameter file properties. All other properties will be NULL.
            /// </param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtGetPublisherMetadataProperty", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool GetPublisherMetadataPropertyBuffer(IntPtr publisherMetadata,
                [MarshalAs(UnmanagedType.I4)] PublisherMetadataPropertyID propertyId, uint flags,
                                            int bufferSize, IntPtr publisherMetadataPropertyBuffer,
                                                                            out int bufferUsed);

            /// <summary>
            /// The EvtOpenEventMetadataEnum function retrieves an enumerator for the event metadata for the publisher associated with the specified metadata handle.
            /// 
            /// Include syntax from winevt.h:
            /// 
            /// EVT_HANDLE EvtOpenEventMetadataEnum( EVT_HANDLE PublisherMetadata,
            ///                                       DWORD Flags
            /// );
            /// </summary>
            /// <param name="publisherMetadata">
            /// A handle to the event metadata for publisher to enumerate. You must
            /// use the EvtOpenPublisherMetadata function to get this handle.
            /// </param>
            /// <param name="flags">Reserved for future use. This parameter must be zero.</param>
            /// <returns>
            /// If the function succeeds, it returns a handle to the enumerator. To close this handle, call the EvtClose function.
            /// If the function fails, it returns NULL. To get extended error information, call GetLastError. 
            /// If the enumerator is empty, GetLastError returns ERROR_NO_MORE_ITEMS.
            /// </returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtOpenEventMetadataEnum", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr OpenEventMetadataEnum(IntPtr publisherMetadata, uint flags);

            /// <summary>
            /// The EvtNextEventMetadata function gets the next event metadata in the enumeration.
            /// 
            /// Include syntax from winevt.h:
            /// 
            /// EVT_HANDLE EvtNextEventMetadata( EVT_HANDLE EventMetadataEnum,
            ///                                   DWORD Flags
            /// 
            /// </summary>
            /// <param name="eventMetadataEnum">
            /// A handle to the enumerator. To get the handle, call the EvtOpenEventMetadataEnum function.
            /// </param>
            /// <param name="flags">Reserved for future use. This parameter must be zero.</param>
            /// <returns>
            /// To close the handle, use the EvtClose function. If the function fails, it returns NULL. To get extended error information, call GetLastError. 
            /// If the enumerator is empty, GetLastError returns ERROR_NO_MORE_ITEMS.
            /// </returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtNextEventMetadata", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr NextEventMetadata(IntPtr eventMetadataEnum, uint flags);

            /// <summary>
            /// The EvtGetEventMetadataProperty function gets the specified event metadata property.
            /// 
            /// Include syntax from winevt.h:
            /// 
            /// BOOL EvtGetEventMetadataProperty( _In_ EVT_HANDLE EventMetadata,
            ///                               _In_ EVT_EVENT_METADATA_PROPERTY_ID PropertyId,
            ///                               _In_ DWORD Flags, 
            ///                               _In_ DWORD BufferSize,
            ///                               _Out_opt_ PEVT_VARIANT EventMetadataPropertyBuffer,
            ///                               _Out_ PDWORD BufferUsed );
            /// 
            /// </summary>
            /// <param name="eventMetadata">
            /// A handle to an EvtEventOpcode(opcode property) or EvtEventTask(task property)
            ///  or EvtEventKeyword(keyword property). To get the handle, call the EvtOpenEventMetadataEnum function.
            /// </param>
            /// <param name="propertyId">
            /// PropertyId The identifier of the event metadata property you want to get.
            /// </param>
            /// <param name="flags">Reserved for future use. This parameter must be zero.</param>
            /// <param name="bufferSize">
            /// The size, in bytes, of the </param> eventMetadataPropertyBuffer buffer.
            /// If BufferSize is less than BufferUsed, the call failed because the buffer is not large enough.
            /// For inline structures like EVT_VARIANT and EVT_OPCODE_METADATA, this size is not checked and the caller is assumed to allocated a buffer of the correct size. 
            /// For reference structures like EVT_OBJECT_ARRAY_PROPERTY_HANDLE,the size does determine whether to fail with ERROR_INSUFFICIENT_BUFFER.
            /// </param>
            /// <param name="eventMetadataPropertyVariant">
            /// Parameter EventMetadataPropertyBuffer A pointer to a buffer that receives the event metadata information
            /// about the requested property, but only if the buffer is large enough. If the buffer is not large enough, no information is written to the buffer.
            /// </param>
            /// <param name="bufferUsed">
            /// bufferUsed Pointer to a value that receives the size, in bytes, of the required buffer.
            /// If the data type of the value returned in </param> eventMetadataPropertyBuffer is EVT_HANDLE, 
            /// you must eventually call the EvtClose function to close this handle.
            /// If the data type of the value returned in </param> eventMetadataPropertyBuffer is EVT_OBJECT_ARRAY_PROPERTY_HANDLE, 
            /// you must call the EvtGetObjectArraySize function to get the number of elements in the array.
            /// Then you must call the EvtGetObjectArrayProperty function to get the value of each element in the array.
            /// When you no longer need the array, you must call the EvtClose function to close the handle.
            /// </param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtGetEventMetadataProperty", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool GetEventMetadataProperty(IntPtr eventMetadata,
                [MarshalAs(UnmanagedType.I4)] EventMetadataPropertyID propertyId, uint flags,
                                                        int bufferSize, out EventVariant eventMetadataPropertyVariant,
                                                                        out int bufferUsed);

            /////////////////////////////////////////////////////////////
            // No handle created wrappers.
            /////////////////////////////////////////////////////////////

            /// <summary>
            /// The GetSystemDefaultLangID function retrieves the system default language identifier.
            /// The system default language is the default user interface language for the system.
            /// </summary>
            /// <returns></returns>
            [DllImport("Kernel32.dll", EntryPoint = "GetSystemDefaultLangID", SetLastError = true)]
            public static extern Int16 GetSystemDefaultLangID();
            #endregion wevtapiwrappers

            #region channelwrappers
            /// <summary>
            /// The EvtOpenChannelEnum function opens an enumerator to access all channels
            /// from a queriable, direct, or analytic publisher registered on the computer.
            /// 
            /// Include sytax from winevt.h:
            /// 
            /// EVT_HANDLE EvtOpenChannelEnum(EVT_HANDLE Session, DWORD Flags);
            /// 
            /// </summary>
            /// <param name="session">
            /// A handle to a remote computer that you want to query. This parameter can be NULL to query
            /// the local machine. For more information, see EvtOpenSession and Accessing Remote Computers.
            /// </param>
            /// <param name="flags"> Reserved for future use. This parameter must be zero.</param>
            /// <returns>
            /// If the function succeeds, it returns a handle to the enumerator. To close this handle, call the EvtClose function.
            /// If the function fails or the enumerator is empty, it returns NULL. To get extended error information, call GetLastError. If the enumerator is empty, GetLastError returns ERROR_NO_MORE_ITEMS.
            /// </returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtOpenChannelEnum", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr OpenChannelEnum(IntPtr session, uint flags);

            /// <summary>
            /// The EvtNextChannelPath function returns the path for a channel registered on this computer.
            /// 
            /// Include syntax from winevt.h:
            /// 
            /// BOOL EvtNextChannelPath ( EVT_HANDLE ChannelEnum,
            ///                           DWORD BufferSize,
            ///                           LPWSTR ChannelPathBuffer,
            ///                           PDWORD ChannelPathBufferUsed);
            /// 
            ///  
            /// </summary>
            /// <param name="channelEnum">
            /// Handle to a channel enumerator that was returned from the
            /// EvtOpenChannelEnum function. To close this handle, call the EvtClose function.
            /// </param>
            /// <param name="bufferSize">The size, in bytes, of the ChannelPathBuffer buffer.</param>
            /// <param name="channelPathBuffer">
            /// A pointer to a buffer that receives the channel name, but only if the buffer is large
            /// enough. The EvtNextChannelPath function populates the structure with a
            /// null-terminated string.
            /// </param>
            /// <param name="bufferRequired">
            /// A pointer to a value that receives the size, in bytes, of the </param> ChannelPathBuffer
            /// or the required buffer size, in bytes, if the buffer size is not large enough.
            /// </param>
            /// <returns>
            /// The function succeeded. A successful call does not mean that there are more items to iterate.
            /// You are done iterating when the function fails and GetLastError returns
            /// ERROR_NO_MORE_ITEMS.
            ///  </returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtNextChannelPath", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool NextChannelPath(IntPtr channelEnum, int bufferSize,
               [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder channelPathBuffer,
                                                                 out int bufferRequired);

            /// <summary>
            /// The EvtOpenChannelConfig function opens a handle to an event log channel configuration
            /// object so you can read or modify the object’s configuration property values.
            ///  
            /// Include sytac from winevt.h:
            /// EVT_HANDLE EvtOpenChannelConfig( EVT_HANDLE Session,
            ///                                  LPCWSTR ChannelPath,
            ///                                  DWORD Flags );
            /// 
            /// </summary>
            /// <param name="Session">
            /// A handle to a remote computer that you want to query. This parameter can be NULL to query
            /// the local machine. For more information, see EvtOpenSession and Accessing Remote Computers.
            /// </param>
            /// <param name="channelPath">
            /// The name of a channel. To get a list of the channels on a computer,
            /// use the EvtOpenChannelEnum and EvtNextChannelPath functions.
            /// </param>
            /// <param name="flags"> Reserved for future use. This parameter must be zero.</param>
            /// <returns>
            /// If the function succeeds, it returns a handle to the channel configuration object.
            /// To close this handle, call the EvtClose function.
            /// If the function fails, it returns NULL. To get extended error information, call GetLastError.
            /// </returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtOpenChannelConfig", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr OpenChannelConfig(IntPtr Session,
                [MarshalAs(UnmanagedType.LPWStr)] String channelPath, uint flags);

            /// <summary>
            /// The EvtSaveChannelConfig function saves any changes you made to the configuration property 
            /// values of an event log channel.
            /// Include syntax from winevt.h:
            /// 
            /// BOOL EvtSaveChannelConfig( EVT_HANDLE ChannelConfig,
            ///                                   DWORD Flags );
            ///  
            /// </summary>
            /// <param name="channelConfig">
            /// A handle to a channel configuration object. To get this handle,
            /// call the EvtOpenChannelConfig function.
            /// </param>
            /// <param name="flags"> Reserved for future use. This parameter must be zero.</param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtSaveChannelConfig", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool SaveChannelConfig(IntPtr ChannelConfig, uint flags);

            /// <summary>
            /// The EvtSetChannelConfigProperty function sets the specified channel configuration
            /// property in the channel configuration object.
            /// 
            /// Include sytax from winevt.h:
            /// 
            /// BOOL EvtSetChannelConfigProperty( EVT_HANDLE ChannelConfig,
            ///                                   EVT_CHANNEL_CONFIG_PROPERTY_ID PropertyId,
            ///                                   DWORD Flags (reserved),
            ///                                   PEVT_VARIANT PropertyValue);
            ///  
            /// </summary>
            /// <param name="channelConfig">
            /// A handle to a channel configuration object. To get this handle,
            /// call the EvtOpenChannelConfig function.
            /// </param>
            /// <param name="propertyId">
            /// The identifier of the channel configuration property you want to set.
            /// </param>
            /// <param name="flags">Reserved for future use. This parameter must be zero.</param>
            /// <param name="propertyValue">
            /// The variant that holds the new property value.
            /// </param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtSetChannelConfigProperty", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool SetChannelConfigProperty(IntPtr channelConfig,
                                                [MarshalAs(UnmanagedType.I4)] ChannelConfigPropertyID propertyId,
                                                uint flags, ref EventVariant propertyValue);

            /// <summary>
            /// Gets the specified channel configuration property as a variant.
            /// </summary>
            /// <param name="channelConfig"></param>
            /// <param name="propertyId"></param>
            /// <param name="flags"></param>
            /// <param name="bufferSize"></param>
            /// <param name="propertyValueVariant"></param>
            /// <param name="bufferUsed"></param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtGetChannelConfigProperty", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool GetChannelConfigProperty(IntPtr channelConfig,
                [MarshalAs(UnmanagedType.I4)] ChannelConfigPropertyID propertyId, uint flags,
                                            int bufferSize, ref EventVariant propertyValueVariant,
                                                            out int bufferUsed);

            /// <summary>
            /// The EvtGetChannelConfigProperty function gets the specified channel configuration
            /// property from the channel configuration object.
            /// 
            /// Include sytax from winevt.h:
            /// 
            /// BOOL EvtGetChannelConfigProperty( EVT_HANDLE ChannelConfig,
            ///                                   EVT_CHANNEL_CONFIG_PROPERTY_ID PropertyId,
            ///                                   DWORD Flags (reserved),
            ///                                   DWORD PropertyValueBufferSize,
            ///                                   PEVT_VARIANT PropertyValueBuffer,
            ///                                   PDWORD PropertyValueBufferUsed);
            ///  
            /// </summary>
            /// <param name="channelConfig">
            /// A handle to a channel configuration object. To get this handle,
            /// call the EvtOpenChannelConfig function.
            /// </param>
            /// <param name="propertyId">
            /// The identifier of the channel configuration property you want to get.
            /// </param>
            /// <param name="flags">Reserved for future use. This parameter must be zero.</param>
            /// <param name="propertyValueBufferSize">
            /// The size, in bytes, of the </param> PropertyValueBuffer buffer.
            /// </param>
            /// <param name="propertyValueBuffer">
            /// A pointer to a buffer that received the requested property value,
            /// but only if the buffer is large enough. If the buffer is not large enough, no information is
            /// written to the buffer.
            /// </param>
            /// <param name="propertyValueBufferUsed">
            /// A pointer to a value that receives the size, in bytes, of the required buffer.
            /// If the data type of the value returned in </param> PropertyValueBuffer is EVT_HANDLE, 
            /// you must call the EvtClose function to close the handle.
            /// </param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtGetChannelConfigProperty", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool GetChannelConfigPropertyBuffer(IntPtr channelConfig,
                [MarshalAs(UnmanagedType.I4)] ChannelConfigPropertyID propertyId, uint flags,
                                            int bufferSize, IntPtr propertyValueBuffer,
                                                            out int bufferUsed);
            #endregion channelwrappers

            #region subscribe
            /// <summary>
            /// The EvtSubscribe function subscribes to future events that match the specified query criteria. 
            /// 
            /// Include syntax from winevt.h:
            /// 
            /// EVT_HANDLE EvtSubscribe (EVT_HANDLE Session,
            ///                          HANDLE SignalEvent,
            ///                          LPCWSTR ChannelPath,
            ///                          LPCWSTR Query,
            ///                          EVT_HANDLE Bookmark,
            ///                          PVOID Context,
            ///                          EVT_SUBSCRIBE_CALLBACK Callback,
            ///                          DWORD Flags);
            /// 
            /// </summary>
            /// <param name="session">
            /// Handle to a local session or a session to a remote computer. If you
            /// do not want to connect to a remote computer, set the handle to NULL .
            /// For more information, see EvtOpenSession. If you want to query remote computers, you
            /// must set up the session to authenticate the user’s credentials for the remote computer.
            /// For more information, see Accessing Remote Computers.
            /// </param>
            /// <param name="singalEvent">
            /// Handle to the event that the subscription service signals when an event
            /// is written to the event log. This handle must already be created by the calling
            /// application.
            /// of the channel to which events are logged. To get a list of the channels on a computer,
            /// use EvtOpenChannelEnum. Set this parameter to NULL when using the flags parameter
            /// to indicate the channel a query is running on.
            /// </param>
            /// <param name="channelPath">
            /// The full path to the log file that contains the events or name
            /// </param>
            /// <param name="query">
            /// The query that specifies the events you want to subscribe to.This parameter can be an
            /// XPath 1.0 query string or an XML query string.If this parameter is NULL,all events from
            /// the specified channel or log file are returned.You will also need the
            /// EvtQueryTolerateQueryErrors flag to tolerate event queries that contain element
            /// names that were not found during publisher enumeration when parsing log files or previously recorded events.
            /// </param>
            /// <param name="eventBookmark">
            /// The event to begin the subscription at. If this parameter is specified, the
            /// EvtSubscribeStartAfterBookmark flag must be specified or
            /// ERROR_INVALID_PARAMETER is returned. You must call the EvtUpdateBookmark
            /// function after subscribing and handling events to set the last event subscription user
            /// marker, which you can use at startup of an application to populate the Bookmark
            /// parameter.
            /// </param>
            /// <param name="context">
            /// A pointer to variable that contains user-defined context information
            /// that the event subscription API passes to the callback function when the subscription
            /// service delivers an event.
            /// </param>
            /// <param name="callback">
            /// A pointer to an application-defined callback function that the subscription
            /// service invokes when the event is available. If this parameter is NULL, you must poll
            /// for events by using the EvtNext function.
            /// </param>
            /// <param name="flags">
            /// One of value from following values.
            /// EvtSubscribeToFutureEvents - Subscribe for future events.
            /// EvtSubscribeStartAtOldestRecord - Subscribe for all events, starting with the oldest record in the log or channel. 
            /// EvtSubscribeToFutureEvents | EvtSubscribeStrict.
            /// EvtSubscribeStartAfterBookmark.
            /// </param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtSubscribe", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern IntPtr Subscribe(IntPtr Session, IntPtr SignalEvent, string ChannelPath,
                        string Query, IntPtr Bookmark, IntPtr context,
                        [MarshalAs(UnmanagedType.FunctionPtr)] EventSubscribeCallback Callback,
                            SubscribeFlags Flags);

            /// <summary>
            /// Gets information about a query result set or a subscription.
            /// </summary>
            /// <param name="eventHandle"></param>
            /// <param name="propertyIdentifier"></param>
            /// <param name="bufferSize"></param>
            /// <param name="bufferPtr"></param>
            /// <param name="bufferRequired"></param>
            /// <returns></returns>
            [DllImport("wevtapi.dll", EntryPoint = "EvtGetEventInfo", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool GetEventInfo(IntPtr eventHandle,
                [MarshalAs(UnmanagedType.I4)] EventPropertyId propertyIdentifier,
                                            int bufferSize, IntPtr bufferPtr, ref int bufferRequired);
            #endregion

            /// <summary>
            /// This copies a rendered variant into a managed object chosen by its type code. Values
            /// behind pointers (strings, GUIDs) are copied out. The result therefore stays valid
            /// after the buffer that held the variant has been freed, but this method must be
            /// called before that free.
            /// </summary>
            public static object VariantToObject(EventVariant var)
            {
                object result = null;
                // The switch matches the type code exactly. A value with the Array bit (128) set,
                // such as 128 | 6 = 134 for a UInt16 array, matches no case and comes back as
                // null. So do Binary, SizeT, Sid and EvtHandle values.
                switch (var.type)
                {
                    case EventVariantType.Null:
                        {
                            result = null;
                            break;
                        }
                    // A Boolean is stored as a 32-bit integer at offset 0, where Int32Val overlaps
                    // BooleanVal. Any value other than zero counts as true.
                    case EventVariantType.Boolean:
                        {
                            //convert variant data into boolean
                            if (0 == var.Int32Val)
                            {
                                result = false;
                            }
                            else
                            {
                                result = true;
                            }
                            break;
                        }
                    // The AnsiString value is a pointer at offset 0, the same place as StringVal.
                    // Reading it through EvtHandle gives the same address, because all pointer
                    // members overlap there.
                    case EventVariantType.AnsiString:
                        {
                            //convert variant data into string
                            result = Marshal.PtrToStringAnsi(var.EvtHandle);
                            break;
                        }
                    case EventVariantType.SByte:
                        {
                            //convert variant data into SByte
                            result = var.SByteVal;
                            break;
                        }
                    case EventVariantType.Int16:
                        {
                            //convert variant data into Int16
                            result = var.Int16Val;
                            break;
                        }
                    case EventVariantType.Int32:
                        {
                            //convert variant data into Int32
                            result = var.Int32Val;
                            break;
                        }
                    case EventVariantType.Int64:
                        {
                            //convert variant data into Int64
                            result = var.Int64Val;
                            break;
                        }
                    case EventVariantType.Byte:
                        {
                            //convert variant data into Byte
                            result = var.ByteVal;
                            break;
                        }
                    case EventVariantType.UInt16:
                        {
                            //convert variant data into UInt16
                            result = var.UInt16Val;
                            break;
                        }
                    // A HexInt32 has the same bits as a UInt32 and is returned as uint. The hex
                    // format is only a display hint, and the returned object does not carry it.
                    case EventVariantType.UInt32:
                    case EventVariantType.HexInt32:
                        {
                            result = var.UInt32Val;
                            break;
                        }
                    // A HexInt64 is returned as ulong for the same reason as HexInt32.
                    case EventVariantType.UInt64:
                    case EventVariantType.HexInt64:
                        {
                            //convert variant data into UInt64
                            result = var.UInt64Val;
                            break;
                        }
                    case EventVariantType.Single:
                        {
                            //convert variant data into Single
                            result = var.SingleVal;
                            break;
                        }

                    case EventVariantType.Double:
                        {
                            //convert variant data into Double
                            result = var.DoubleVal;
                            break;
                        }

                    // FileTimeVal counts 100-nanosecond intervals in UTC. FromFileTime converts it
                    // to local time, so the DateTime has Kind Local. The value is cast to long
                    // first, and values above long.MaxValue become negative, which FromFileTime
                    // rejects with ArgumentOutOfRangeException.
                    case EventVariantType.FileTime:
                        {
                            //convert variant data into DateTime "January 1, 1601 (FILETIME structure)."
                            result = DateTime.FromFileTime((long)var.FileTimeVal);
                            break;
                        }
                    // SysTimeVal points to a native SYSTEMTIME: eight 16-bit fields, wYear, wMonth,
                    // wDayOfWeek, wDay, wHour, wMinute, wSecond and wMilliseconds.
                    case EventVariantType.SysTime:
                        {
                            //If you want SysTime representation in c#.
                            IntPtr st = new IntPtr((long)var.SysTimeVal);
                            result = new DateTime(Marshal.ReadInt16(st, 0), Marshal.ReadInt16(st, 2), Marshal.ReadInt16(st, 6),
                                Marshal.ReadInt16(st, 8), Marshal.ReadInt16(st, 10), Marshal.ReadInt16(st, 12), Marshal.ReadInt16(st, 14));
                            break;
                        }
                    // EventXml values are also UTF-16 strings behind a pointer, so they share this
                    // branch. A zero pointer gives null.
                    case EventVariantType.String:
                    case EventVariantType.EventXml:
                        {
                            //convert variant data into wide string
                            result = Marshal.PtrToStringAuto(var.StringVal);
                            break;
                        }
                    // GuidVal points to a native 16-byte GUID. Its bytes are copied in memory
                    // order, and the Guid(byte[]) constructor takes that same layout, with the
                    // first three fields little-endian. The managed Guid therefore equals the
                    // native one. The copy also means the result stays valid after the render
                    // buffer is freed.
                    case EventVariantType.Guid:
                        {
                            //convert variant data into GUID
                            byte[] guid = new byte[16];
                            for (int i = 0; i < 16; i++)
                            {
                                guid[i] = Marshal.ReadByte(var.GuidVal, i);
                            }
                            //convert guid byte array into Guid
                            result = new Guid(guid);
                            break;
                        }
                }
                // Types with no matching case fall through, and result keeps the null it was given
                // at the start.
                return result;
            }
        }

        public class SafeEventHandle : SafeHandle
        {
            /// <summary>
            /// P/Invoke needs a parameterless constructor when a SafeHandle subclass is the return
            /// type of a native call. The handle starts as zero, which counts as invalid, until the
            /// marshaler sets it.
            /// </summary>
            public SafeEventHandle()
                : base(IntPtr.Zero, true)
            {

            }

            public SafeEventHandle(IntPtr eventlogHandle)
                : base(eventlogHandle, true)
            {

            }

            /// <summary>
            /// With release set to false, ReleaseHandle is never called, so the handle is not
            /// closed. Use this for handles owned elsewhere, such as the event handle given to a
            /// subscription callback, which the subscription service closes after the callback
            /// returns.
            /// </summary>
            public SafeEventHandle(IntPtr eventlogHandle, bool release)
                : base(eventlogHandle, release)
            {

            }

            /// <summary>
            /// Failed Evt* calls return NULL rather than -1, so only zero counts as invalid. The
            /// base class skips ReleaseHandle for invalid handles, which means a zero handle is
            /// never passed to EvtClose.
            /// </summary>
            public override bool IsInvalid
            {
                get
                {
                    if (handle == IntPtr.Zero)
                        return true;
                    return false;
                }
            }

            // Release the SafeEventHandle
            protected override bool ReleaseHandle()
            {
                // The SafeHandle base calls this at most once, only for an owned, valid handle.
                // That happens on Dispose or, failing that, during finalization. The bool result
                // is what EvtClose returned.
                return Events.CloseHandle(this.handle);
            }

            /// <summary>
            /// This returns the raw value and does not add a reference. The wrapper must not be
            /// disposed while a native call is still using the returned pointer. An invalid handle
            /// gives IntPtr.Zero.
            /// </summary>
            public IntPtr Handle
            {
                get
                {
                    if (this.IsInvalid)
                    {
                        return IntPtr.Zero;
                    }
                    return this.handle;
                }
            }
        }

        /// <summary>
        /// Callback invoked by the subscription service for each subscription notification.
        /// </summary>
        public delegate int EventSubscribeCallback([MarshalAs(UnmanagedType.I4)] SubscribeNotifyAction action,
                                                    IntPtr userContext, IntPtr eventHandle);

        /// <summary>
        /// The possible actions of the callback function for an event subscription. 
        /// </summary>
        public enum SubscribeNotifyAction
        {
            /// <summary>
            /// An error occurred. To get extended error information, use GetLastError.
            /// </summary>
            Error,

            /// <summary>
            /// A new event is available. When the callback function receives this notification, the hEvent parameter will contain a valid event handle.This handle is closed by the subscription service after the callback function returns.To hold on to the handle, use DuplicateHandle to get a true duplicate handle.
            /// </summary>
            Deliver
        }

        /// <summary>
        /// The EVT_MASK enumeration contains masks to help parse certain EVT_VARIANT valuesEVT_VARIANTs to identify special cases such as arrays and integers in hexadecimal format. 
        /// Integer values defined as EvtVarTypeHexInt32 or EvtVarTypeHexInt64 should be displayed in hexadecimal format; 
        /// otherwise, they should be displayed in decimal format.
        /// For more information about the EVT_VARIANT structure, see Event Schema Types.
        /// </summary>
        [ComVisible(false)]
        public enum EVT_MASK
        {
            /// <summary>
            ///  Use this mask to get the type identifier of the array. Currently, this member is not used. (0x0000007F)
            /// </summary>
            TYPE_MASK = 0x0000007F,

            /// <summary>
            /// Use this mask to determine whether the EVT_VARIANT value is an array of EVT_VARIANTs or a single EVT_VARIANT value. This mask is bitwise ANDed with the EVT_VARIANT type member. (0x00000080)
            /// </summary>
            TYPE_ARRAY = 0x00000080
        }

        /// <summary>
        /// The flags that specify how EvtQuery reads the events (EVT_QUERY_FLAGS).
        /// </summary>
        public enum QueryFlags
        {
            /// <summary>
            /// The path specifies the name of a channel.
            /// </summary>
            QueryChannelPath = 0x00000001,

            /// <summary>
            /// The path specifies the full path to a log file.
            /// </summary>
            QueryFilePath = 0x00000002,

            /// <summary>
            /// Read the events from the oldest event to the newest event.
            /// </summary>
            QueryForwardDirection = 0x00000100,

            /// <summary>
            /// Read the events from the newest event to the oldest event.
            /// </summary>
            QueryReverseDirection = 0x00000200
        }

        /// <summary>
        /// When you call the EvtSubscribe or EvtQuery functions, you must specify one of the event subscription or event query flags. For event query, the subscription flags include: EvtSubscribe Flags, EvtQueryChannelPath, EvtQueryFilePath, EvtQueryForwardDirection, and EvtQueryReverseDirection.
        /// </summary>
        public enum SubscribeFlags
        {
            //
            // type is EVT_SUBSCRIBE_FLAGS.

            /// <summary>
            /// Subscribe for future events.
            /// </summary>
            FutureEvents = 0x00000001,

            /// <summary>
            /// Subscribe for all events, starting with the oldest record in the log or channel
            /// </summary>
            StartAtOldestRecord = 0x00000002,

            /// <summary>
            /// Begin reading events after the bookmark specified.
            /// </summary>
            StartAfterBookmark = 0x00000003,

            /// <summary>
            /// The caller can tolerate errors caused by parsing the log file and skip the events.
            /// </summary>
            TolerateQueryErrors = 0x00001000,


            // Important!
            //
            // Subscription created with EvtSubscribe do not work with reverse-chronological queries. 
            // To subscribe to future events, do not set this flag in the dwFlags parameter.
            /// <summary>
            /// Not used.
            /// </summary>
            Strict = 0x00010000
        }

        /// <summary>
        /// Identifies the information to get with EvtGetEventInfo (EVT_EVENT_PROPERTY_ID).
        /// </summary>
        public enum EventPropertyId
        {
            /// <summary>
            /// The identifiers of the queries that selected the event.
            /// </summary>
            EventQueryIDs = 0,

            /// <summary>
            /// The path of the channel or log file that contains the event.
            /// </summary>
            EventPath = 1
        }

        /// <summary>
        /// The EVT_CHANNEL_CHANNEL_CLOCK_TYPE enumeration defines the clock type for the channel.
        /// </summary>
        public enum ChannelClockType
        {
            /// <summary>
            /// The event data specifies the SYSTEMTIME structure to use to create the timestamp.
            /// </summary>
            ClockTypeSystemTime = 0,


            /// <summary>
            /// The event data specifies a value equal to the timestamp. The timestamp is based on the value that the QueryPerformanceCounter function returns. 
            /// If you use this value, you should also specify the QPC clock frequency (you specify the frequency using the Create Event Manifest Schema Elements).
            /// </summary>
            ClockTypeQPC = 1
        }

        /// <summary>
        /// The EVT_CHANNEL_CONFIG_PROPERTY_ID enumeration identifies configuration properties in the channel configuration property bag. 
        /// For the description of each property, see the EVT_CHANNEL_CONFIG_PROPERTY_ID enumeration in the Windows SDK.
        /// </summary>
        public enum ChannelConfigPropertyID
        {
            /// <summary>
            /// A Boolean value that specifies whether the channel is enabled.
            /// </summary>
            Enabled = 0,

            /// <summary>
            /// An unsigned integer that determines the access policy the channel will use to log and publish events. For more information about isolation levels, see Event Log Isolation.
            /// </summary>
            Isolation,

            /// <summary>
            /// The channel type to be used by the logging service to query channel, 
            /// such as, analytic events are typically high-volume events that describe operational behavior of an application or component.
            /// But phantasmal analytic operational channels need to be manually enabled before they create log files or consume disk space, 
            /// and can contain high-volume events.
            /// </summary>
            Type,

            /// <summary>
            /// The provider that owns the channel. This setting determines security permissions for the channel.
            /// </summary>
            OwningPublisher,

            /// <summary>
            /// A Booleanvalue that indicates whether the channel is a classic Event Log channel. This is an optional setting.By default, this value is false.
            /// </summary>
            IsClassicChannel,

            /// <summary>
            /// This member is reserved for future use. This member is not used.
            /// </summary>
            Access,

            /// <summary>
            /// The members of this enum take their values from their position, so the order must
            /// match the native property IDs: Enabled 0, Isolation 1, Type 2, OwningPublisher 3,
            /// IsClassicChannel 4, Access 5, LogRetention 6.
            /// </summary>
            LogRetention,
            /// <summary>
            /// Position 7, so LogMaxSize becomes 8 and LogFilePath 9. Inserting or removing a
            /// member here shifts every later value and sends the wrong property ID to the native
            /// calls.
            /// </summary>
            LogAutoBackup,

            /// <summary>
            /// The maximum size of the log file. This is an optional setting.By default, the maximum size is set to 20 megabytes.
            /// </summary>
            LogMaxSize,

            /// <summary>
            /// The path to the log file. The log file must be an .evt file for classic Event Log logs.
            /// </summary>
            LogFilePath,

            /// <summary>
            /// The minimum level of detail to include in the event before it is written to the log file.
            /// </summary>
            PublishingLevel,

            /// <summary>
            /// Mask that specifies the reserved event keyword range:This field is a bit map of keyword bits that you can use to filter events. 
            /// For an event to be logged in the channel, at least one of the bits in its keyword bit field must match a bit in this configuration 
            /// property's bit field. Keywords in the range (0x0000-0x0FFF) are reserved for System use.For example, 
            /// QueryPerformanceCounter only publish events when EvtQueryKeywordPerformanceCounter defined value in winevt.h is included in this setting.
            /// </summary>
            PublishingKeywords,

            /// <summary>
            /// The GUID that uniquely identifies the OCE that controls the channel enabled state.
            /// </summary>
            PublishingControlGuid,

            /// <summary>
            /// The size, in bytes, of each buffer that the logging service uses to process events. 
            /// The logging service maintains a pool of buffers that it uses to process events before it sends them to subscribers.
            /// </summary>
            PublishingBufferSize,

            /// <summary>
            /// The minimum number of buffers that the logging service maintains.
            /// </summary>
            PublishingMinBuffers,

            /// <summary>
            /// The maximum number of buffers that the logging service maintains.
            /// </summary>
            PublishingMaxBuffers,

            /// <summary>
            /// The amount of time, in milliseconds, that the logging service should hold an event before sending it to subscribers. 
            /// If you specify zero, the logging service immediately publishes the event to any listeners. 
            /// If your event provider is an aggregator, you should consider setting a latency value. 
            /// For more information about aggregators, see Creating an Event Aggregator.
            /// </summary>
            PublishingLatency,

            /// <summary>
            /// The clock type that the controller uses to timestamp the event. Although the controller sorts the events up to 
            /// a constant period of 1 second, for high-volume channels, the controller may sort events up to a few seconds. 
            /// If you specify ClockTypeQPC, the controller combines the QueryPerformanceCounter value with the system clock time to help sort events 
            /// when correcting for system clock corrections (for example, after the time service corrects the time).
            /// </summary>
            PublishingClockType,

            /// <summary>
            /// The security identifier (SID) of the user. The logging service sets the user SID in the header of each event.
            /// </summary>
            PublishingSidType,

            /// <summary>
            /// The file paths to the manifests or resource-only DLLs that the provider passes to the logging service.
            /// </summary>
            PublisherList,

            /// <summary>
            /// Marks the end of the property identifers.
            /// </summary>
            PropertyIdEND
        }

        /// <summary>
        /// The EVT_CHANNEL_TYPE enumeration identifies the channel type.
        /// </summary>
        public enum ChannelType
        {
            /// <summary>
            /// The channel is an administrative channel.
            /// </summary>
            Admin = 0,

            /// <summary>
            /// The channel is an operational channel.
            /// </summary>
            Operational,

            /// <summary>
            /// The channel is an analytic channel. This channel type is reserved for high-volume events that describe operational behavior of an application or component.
            /// </summary>
            Analytic,

            /// <summary>
            /// The channel is a debug channel. This channel type is reserved for use by developers debugging system and application issues. For example, 
            /// the event channel captures detailed diagnostic data that accurately reflects the execution of the application.
            /// </summary>
            Debug,


            /// <summary>
            /// The channel is an external log channel. This channel type is used to indicate a channel that belongs to an external log file.
            /// </summary>
            ExternalLog
        }

        /// <summary>
        /// The EVT_CHANNEL_ISOLATION_TYPE enumeration specifies the access isolation level for the channel.
        /// </summary>
        public enum ChannelIsolationType
        {
            /// <summary>
            /// The channel has the same permissions as the application channels. 
            /// This is the default setting.
            /// </summary>
            Application = 0,

            /// <summary>
            /// The channel has the same permissions as the System channel, which is more restrictive than the Application setting. 
            /// This setting is recommended for channels that must be secured.
            /// </summary>
            System,

            /// <summary>
            /// The channel has its own set of permissions.
            /// </summary>
            Custom
        }

        /// <summary>
        /// The EVT_CHANNEL_REFERENCE_FLAGS enumeration contains flags that specify whether the provider requires the event to be imported, and the provider-defined value to use in the event message string.
        /// </summary>
        public enum ChannelReferenceFlags
        {
            /// <summary>
            /// The provider does not publish events to the channel, and the API must import channel information from an external managed or classic log.
            /// </summary>
            Imported = 0x1
        }

        /// <summary>
        /// The EVT_CHANNEL_SID_TYPE enumeration identifies the type of security identifier (SID) to set in the header of each event.
        /// </summary>
        public enum ChannelSidType
        {
            /// <summary>
            /// The logging service does not set the user SID in the event header.
            /// </summary>
            None = 0,

            /// <summary>
            /// The logging service sets the user SID to the current process' user SID in the event header.
            /// </summary>
            Publishing
        }

        /// <summary>
        /// This enumerator is used with EvtGetPublisherMetadataProperty to get information about a provider. 
        /// You must supply the appropriate PropertyID enumerator. 
        /// Reserved for future expansion: EvtPublisherMetadataCatalog, EvtPublisherMetadataPublisherName, EvtPublisherMetadataPublisherGuid.
        /// </summary>
        public enum PublisherMetadataPropertyID
        {
            /// <summary>
            /// The provider identified by the publisherIdentity parameter of the EvtOpenPublisherMetadata function.
            /// </summary>
            PublisherGuid = 0,

            /// <summary>
            /// The full path of the provider resource file or NULL if the provider has no resource file.
            /// </summary>
            ResourceFilePath,

            /// <summary>
            /// The full path of the provider parameter file or NULL if the provider has no parameter file.
            /// </summary>
            ParameterFilePath,

            /// <summary>
            /// The full path of the provider message file or NULL if the provider has no message file.
            /// </summary>
            MessageFilePath,

            /// <summary>
            /// The URL of the provider Help link or NULL if the provider has no Help link.
            /// </summary>
            HelpLink,

            /// <summary>
            /// The identifer of a string in the default resource file of the provider that contains the provider-defined name of the publisher. To use this string, call the ExpandEnvironmentStrings function(see Remarks) to replace environment variables in the string with their corresponding values. To look up message identifiers, use the EvtFormatMessage function.
            /// </summary>
            PublisherMessageID,

            /// <summary>
            /// An array of channels that the provider has defined. Use this property to get the number of channels and then each channel definition by calling the EvtGetObjectArraySize and EvtGetObjectArrayProperty functions. When you no longer need the channels, call the EvtClose function to close the handle.To set this property to an empty array, pass NULL as the PublisherMetadataPropertyBuffer.
            /// </summary>
            ChannelReferences,

            /// <summary>
            /// The full channel path as defined in an events.manifest file.
            /// </summary>
            ChannelReferencePath,

            /// <summary>
            /// The position of the channel definition within the ChannelReferences property.
            /// </summary>
            ChannelReferenceIndex,

            /// <summary>
            /// The provider-defined unsigned number that uniquely identifies the channel.
            /// </summary>
            ChannelReferenceID,

            /// <summary>
            /// Values from the EVT_CHANNEL_REFERENCE_FLAGS enumeration that identify whether the provider can write events to the channel, and whether the channel contains imported events.
            /// </summary>
            ChannelReferenceFlags,

            /// <summary>
            /// Identifier of the message that the provider has defined for the channel. To look up a message, use the EvtFormatMessage function and pass the EVT_FORMAT_MESSAGE_FLAGS::EvtFormatMessageChannel for the Flags parameter.
            /// </summary>
            ChannelReferenceMessageID,

            /// <summary>
            /// An array of levels that the provider has defined. Use this property to get the number of levels and then each level definition by calling the EvtGetObjectArraySize and EvtGetObjectArrayProperty functions. When you no longer need the levels, call the EvtClose function to close the handle. To set this property to an empty array, pass NULL as the PublisherMetadataPropertyBuffer.
            /// </summary>
            Levels,

            /// <summary>
            /// The provider-defined string that represents the name. To use this string, call the ExpandEnvironmentStrings function (see Remarks) to replace environment variables in the string with their corresponding values.
            /// </summary>
            LevelName,

            /// <summary>
            /// The provider-defined value that uniquely identifies the level.
            /// </summary>
            LevelValue,

            /// <summary>
            /// The identifier of the message that the provider has defined for the level. To look up a message, use the EvtFormatMessage function and pass the EVT_FORMAT_MESSAGE_FLAGS::EvtFormatMessageLevel for the Flags parameter.
            /// </summary>
            LevelMessageID,

            /// <summary>
            /// An array of tasks that the provider has defined. Use this property to get the number of tasks and then each task definition by calling the EvtGetObjectArraySize and EvtGetObjectArrayProperty functions. When you no longer need the tasks, call the EvtClose function to close the handle. To set this property to an empty array, pass NULL as the PublisherMetadataPropertyBuffer.
            /// </summary>
            Tasks,

            /// <summary>
            /// The provider-defined string that represents the name. To use this string, call the ExpandEnvironmentStrings function (see Remarks) to replace environment variables in the string with their corresponding values.
            /// </summary>
            TaskName,

            /// <summary>
            /// The provider-defined GUID of the task.
            /// </summary>
            TaskEventGuid,

            /// <summary>
            /// The provider-defined value that uniquely identifies the task.
            /// </summary>
            TaskValue,

            /// <summary>
            /// The identifier of the message that the provider has defined for the task. To look up a message, use the EvtFormatMessage function and pass the EVT_FORMAT_MESSAGE_FLAGS::EvtFormatMessageTask for the Flags parameter.
            /// </summary>
            TaskMessageID,

            /// <summary>
            /// An array of opcodes that the provider has defined. Use this property to get the number of opcodes and then each opcode definition by calling the EvtGetObjectArraySize and EvtGetObjectArrayProperty functions. When you no longer need the opcodes, call the EvtClose function to close the handle. To set this property to an empty array, pass NULL as the PublisherMetadataPropertyBuffer.
            /// </summary>
            Opcodes,

            /// <summary>
            /// The provider-defined string that represents the name. To use this string, call the ExpandEnvironmentStrings function (see Remarks) to replace environment variables in the string with their corresponding values.
            /// </summary>
            OpcodeName,

            /// <summary>
            /// The provider-defined value that uniquely identifies the opcode.
            /// </summary>
            OpcodeValue,

            /// <summary>
            /// The identifier of the message that the provider has defined for the opcode. 
            /// To look up a message, use the EvtFormatMessage function and pass the EVT_FORMAT_MESSAGE_FLAGS::EvtFormatMessageOpcode for the Flags parameter.
            /// </summary>
            OpcodeMessageID,

            /// <summary>
            /// An array of keywords that the provider has defined. Use this property to get the number of keywords and then each keyword definition by calling the EvtGetObjectArraySize and EvtGetObjectArrayProperty functions. When you no longer need the keywords, call the EvtClose function to close the handle. To set this property to an empty array, pass NULL as the PublisherMetadataPropertyBuffer.
            /// </summary>
            Keywords,

            /// <summary>
            /// The provider-defined string that represents the name. To use this string, call the ExpandEnvironmentStrings function (see Remarks) to replace environment variables in the string with their corresponding values.
            /// </summary>
            KeywordName,

            /// <summary>
            /// The provider-defined value that uniquely identifies the keyword.
            /// </summary>
            KeywordValue,

            /// <summary>
            /// The identifier of the message that the provider has defined for the keyword. To look up a message, use the EvtFormatMessage function and pass the EVT_FORMAT_MESSAGE_FLAGS::EvtFormatMessageKeyword for the Flags parameter.
            /// </summary>
            KeywordMessageID,

            /// <summary>
            /// Marks the end of the property identifers.
            /// </summary>
            PropertyIdEND
        }

        /// <summary>
        /// This enumerator is used with EvtGetEventMetadataProperty to get metadata about an event. You must specify the correct enumerator based on whether EvtGetEventMetadataProperty returns the Task, Opcode, or Keyword metadata property.
        /// </summary>
        public enum EventMetadataPropertyID
        {
            /// <summary>
            /// The ID that identifies the event.
            /// </summary>
            EventID = 0,

            /// <summary>
            /// The format (version) of the event.
            /// </summary>
            EventVersion,

            /// <summary>
            /// The identifer of the channel to which the event is published. To get information about the channel, pass the ID to the EvtOpenChannelConfig function.
            /// </summary>
            EventChannel,

            /// <summary>
            /// The severity level of the event. Use this value to look up the level name or message. To look up the level name, iterate through the provider metadata levels until you find a match (EvtGetPublisherMetadataProperty with the EvtPublisherMetadataLevels property). To look up the message, use the EvtFormatMessage function and pass the EVT_FORMAT_MESSAGE_FLAGS::EvtFormatMessageLevel for the Flags parameter.
            /// </summary>
            EventLevel,

            /// <summary>
            /// The operation being performed by the application when the event occurred. Use this value to look up the opcode name or message. To look up the opcode name, iterate through the provider metadata opcodes (EvtGetPublisherMetadataProperty with the EvtPublisherMetadataOpcodes property) until you find a match. To look up the message, use the EvtFormatMessage function and pass the EVT_FORMAT_MESSAGE_FLAGS::EvtFormatMessageOpcode for the Flags parameter.
            /// </summary>
            EventOpcode,

            /// <summary>
            /// The part of the application that logged the event. Use this value to look up the task name or message. To get information about the task, iterate through the provider metadata tasks (EvtGetPublisherMetadataProperty with the EvtPublisherMetadataTasks property) until you find a match. To get the task message, use the EvtFormatMessage function and pass the EVT_FORMAT_MESSAGE_FLAGS::EvtFormatMessageTask for the Flags parameter.
            /// </summary>
            EventTask,

            /// <summary>
            /// A 64-bit hexidecimal bitmask that applications can use to filter events. An event can contain more than one keyword. Use this property to get the keyword name or message for each keyword in the keyword bitmask that is set. A keyword bit is set if the bitwise ANDoperation of the keyword mask and the current keyword bit value results in that value. The following pseudocode identifies the keyword names or message strings for each bit that is set.
            /// </summary>
            EventKeyword,

            /// <summary>
            /// If present, the identifier of the message string from the MESSAGETABLE resource in the provider manifest (see EvtPublisherMetadataMessageFilePath). Use EvtFormatMessage to format the message.
            /// </summary>
            MessageID,

            /// <summary>
            /// If present, a well-formed System.Qname that is the root element of the structure to use to bind the remaining event data and map it to template parameters. If the template identifier points to a compiled transformation, the value must be the name of a well-formed XML element that is the root element of the transform output.
            /// </summary>
            EventTemplate,


            /// <summary>
            /// Marks the end of the property identifers.
            /// </summary>
            PropertyIdEND
        }

        /// <summary>
        /// This layout mirrors the native EVT_VARIANT: an 8-byte value union at offset 0, the array
        /// item count at offset 8 and the type code at offset 12, so the struct is 16 bytes. Every
        /// value member overlaps at offset 0, and only the member that matches type holds
        /// meaningful data. Pointer members are 4 bytes in a 32-bit process and 8 in a 64-bit one,
        /// and both fit the 8-byte union, so the count and type offsets stay the same. Moving any
        /// FieldOffset breaks PtrToStructure on buffers filled by EvtRender.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        [ComVisible(false)]
        public struct EventVariant
        {
            /// <summary>
            /// Reports if EVT_VARIANT.Type is a boolean. If so, use this member to determine the boolean value. Possible values include true and false. This member is valid if EVT_VARIANT.Type is EvtVarTypeBoolean.
            /// </summary>
            [FieldOffset(0)]
            public Int32 BooleanVal;

            /// <summary>
            /// Use this member to determine the 8-bit signed value for the EVT_VARIANT. This member is valid if EVT_VARIANT.Type is EvtVarTypeSByte.
            /// </summary>
            [FieldOffset(0)]
            public sbyte SByteVal;

            /// <summary>
            /// Use this member to determine the 16-bit signed value for the EVT_VARIANT. This member is valid if EVT_VARIANT.Type is EvtVarTypeInt16.
            /// </summary>        
            [FieldOffset(0)]
            public short Int16Val;

            /// <summary>
            /// Use this member to determine the 32-bit signed value for the EVT_VARIANT. 
            /// This member is valid if EVT_VARIANT.Type is EvtVarTypeInt32 or EvtVarTypeHexInt32.
            /// </summary>
            [FieldOffset(0)]
            public Int32 Int32Val;

            /// <summary>
            /// Use this member to determine the 64-bit signed value for the EVT_VARIANT. 
            /// This member is valid if EVT_VARIANT.Type is EvtVarTypeInt64 or EvtVarTypeHexInt64.
            /// </summary>
            [FieldOffset(0)]
            public Int64 Int64Val;

            /// <summary>
            /// Use this member to determine the 8-bit unsigned value for the EVT_VARIANT. This member is valid if EVT_VARIANT.Type is EvtVarTypeByte.
            /// </summary>         
            [FieldOffset(0)]
            public byte ByteVal;

            /// <summary>
            /// Use this member to determine the 16-bit unsigned value for the EVT_VARIANT. This member is valid if EVT_VARIANT.Type is EvtVarTypeUInt16.
            /// </summary>         
            [FieldOffset(0)]
            public ushort UInt16Val;

            /// <summary>
            /// Use this member to determine the 32-bit unsigned value for the EVT_VARIANT. 
            /// This member is valid if EVT_VARIANT.Type is EvtVarTypeUInt32 or EvtVarTypeHexInt32.
            /// </summary>
            [FieldOffset(0)]
            public uint UInt32Val;

            /// <summary>
            /// Use this member to determine the 64-bit unsigned value for the EVT_VARIANT. 
            /// This member is valid if EVT_VARIANT.Type is EvtVarTypeUInt64 or EvtVarTypeHexInt64.
            /// </summary>
            [FieldOffset(0)]
            public ulong UInt64Val;

            /// <summary>
            /// Use this member to determine the 32-bit floating-point value for the EVT_VARIANT. This member is valid if EVT_VARIANT.Type is EvtVarTypeSingle.
            /// </summary>       
            [FieldOffset(0)]
            public Single SingleVal;

            /// <summary>
            /// Use this member to determine the 64-bit floating-point value for the EVT_VARIANT. This member is valid if EVT_VARIANT.Type is EvtVarTypeDouble.
            /// </summary>
            [FieldOffset(0)]
            public Double DoubleVal;

            /// <summary>
            ///Use this member to determine the 64-bit unsigned integer value for the EVT_VARIANT. This member is valid if EVT_VARIANT.Type is EvtVarTypeFileTime. Although this member is an unsigned integer value, you can pass this member to FileTimeToSystemTime to convert it to the appropriate 16-bit structure.
            /// </summary>         
            [FieldOffset(0)]
            public System.UInt64 FileTimeVal;

            /// <summary>
            /// Use this member to determine the SYSTEMTIME for the EVT_VARIANT. This member is valid if EVT_VARIANT.Type is EvtVarTypeSysTime.
            /// </summary>          
            [FieldOffset(0)]
            public System.UInt64 SysTimeVal;

            /// <summary>
            /// Use this member to look up other relevant publisher information. You can pass the string pointer, which contains the GUID as a null-terminated character string. For example, you can use this information to look up the manifest information by passing it your to EvtOpenPublisherMetadata function. This member is valid if EVT_VARIANT.Type is EvtVarTypeGuid.
            /// </summary>
            [FieldOffset(0)]
            public System.IntPtr GuidVal;

            /// <summary>
            /// Use this member to look up other relevant message information. This member is valid if EVT_VARIANT.Type is EvtVarTypeString.
            /// </summary>   
            [FieldOffset(0)]
            public System.IntPtr StringVal;

            /// <summary>
            /// Use this member to look up other relevant SID information. You can pass the pointer to ConvertSidToStringSid to get the SID. Or, you can pass the pointer to LookupAccountSid to get other information about the SID. This member is valid if EVT_VARIANT.Type is EvtVarTypeSid.
            /// </summary>
            [FieldOffset(0)]
            public System.IntPtr SidVal;

            /// <summary>
            /// Use this member to read or seek events from a log file or to delete a subscription handle. You can use the handle to provide the position to query for events from a log file. This member is valid if EVT_VARIANT.Type is EvtVarTypeHandle.
            /// </summary>
            [FieldOffset(0)]
            public IntPtr EvtHandle;


            /// <summary>
            /// Use this member to get the count of the number of elements in the array. This member is compared against EVT_VARIANT_TYPE::EvtVarTypeArray for disambiguation in case an array of EVT_VARIANT type enumeration values is present.
            /// </summary>
            [FieldOffset(8)]
            public int ItemCount;

            /// <summary>
            /// Use this member to determine the type of the property. Use the EVT_VARIANT_TYPE enumeration to match the type to the property. The type is one of the types defined by the EVT_VARIANT_TYPE enumeration except EvtVarTypeNull, EvtVarTypeEvtHandle, and EvtVarTypeEvts. The latter two types are not used. 
            /// If EVT_VARIANT_TYPE is EvtVarTypeNull, the provider did not provide a type for the property.
            /// </summary>
            [FieldOffset(12)]
            public EventVariantType type;
        }

        /// <summary>
        /// The EVT_VARIANT_TYPE enumeration defines the type of the property value.
        /// </summary>
        /// 
        [ComVisible(false)]
        public enum EventVariantType : int
        {
            /// <summary>
            /// The type is a NULL value.
            /// </summary>
            Null = 0,

            /// <summary>
            /// The type is a null-terminated wide-character Unicode (UTF-16) string.
            /// </summary>
            String,

            /// <summary>
            /// The type is a null-terminated ANSI (UTF-8) string.
            /// </summary>
            AnsiString,

            /// <summary>
            /// These members are numbered by position after AnsiString (2): SByte 3, Byte 4, Int16
            /// 5, UInt16 6, Int32 7. The order must match the native type codes, because
            /// VariantToObject compares the type field against them.
            /// </summary>
            SByte,
            Byte,
            Int16,
            UInt16,
            Int32,

            /// <summary>
            /// Continuing the count: UInt32 8, Int64 9, UInt64 10, Single 11, Double 12, and
            /// Boolean after them is 13.
            /// </summary>
            UInt32,
            Int64,
            UInt64,
            Single,
            Double,

            /// <summary>
            /// The type is a Boolean. Valid values include true and false.
            /// </summary>
            Boolean,

            /// <summary>
            /// Binary 14, Guid 15, SizeT 16. FileTime then follows as 17, SysTime 18, Sid 19,
            /// HexInt32 20 and HexInt64 21.
            /// </summary>
            Binary,
            Guid,
            SizeT,

            /// <summary>
            /// The type is a 64-bit unsigned integer value that represents the date and time. The value is the number of 100-nanosecond intervals since January 1, 1601 (FILETIME structure).
            /// To get the value of the member, use the FileTimeVal member. Although the FileTimeVal member is a 64-bit unsigned integer to make copying the value easier, 
            /// you can pass that value to the FileTimeToSystemTime function, which converts the 64-bit unsigned integer value to the appropriate 16-bit FILETIME structure.
            /// </summary>
            FileTime,

            SysTime,
            Sid,


            /// <summary>
            /// The type is an 32-bit signed integer value in hexadecimal format.
            /// </summary>
            HexInt32,

            /// <summary>
            /// The type is an 64-bit signed integer value in hexadecimal format.
            /// </summary>
            HexInt64,

            /// <summary>
            /// The explicit values restart the numbering. Codes 22 to 31 and 33 to 34 have no
            /// member here, so a variant carrying one of them matches no case in VariantToObject.
            /// </summary>
            EvtHandle = 32,
            EventXml = 35,

            /// <summary>
            /// Adds to another value to indicate indicate that this class is an array (such as, EVT_VARIANT_TYPE_ARRAY | EVT_VARIANT_TYPE_UINT16).
            /// To indicate an array, add this value to the EVT_VARIANT type member. You can use this value in a check to differentiate between an array of EVT_VARIANT type and a single EVT_VARIANT value.
            /// </summary>
            ///
            Array = 128
        }

        /// <summary>
        /// These values choose what the position given to EvtSeek is measured from. Only one of
        /// them can be used per call, because they are small ordinals rather than separate bits.
        /// </summary>
        public enum SeekFlags
        {
            SeekRelativeToFirst = 0x1,
            SeekRelativeToLast = 0x2,
            SeekRelativeToCurrent = 0x3,
            SeekRelativeToBookmark = 0x4,
        }

        /// <summary>
        /// With RenderContextValues the context is built from the ValuePaths array and its count.
        /// With RenderContextSystem or RenderContextUser the count must be zero and the paths null.
        /// </summary>
        public enum RenderContextFlags
        {
            /// <summary>
            /// Instructs the rendering API to use the ValuePaths parameter or query-based paths that are supplied in this call 
            /// and ignore any supplied bookmark. In this case, if any bookmark is supplied when calling EvtRender, 
            /// only event data is rendered, and no bookmark is included in the output.
            /// </summary>
            RenderContextValues = 0x00000000,

            /// <summary>
            /// Instructs the rendering API to select a particular set of event properties for the rendering context. 
            /// For example, by using this flag you can select only the system properties (for example, _ProcessID_).
            /// This is the most efficient way to select _ProcessID_, _ThreadID_, and other event properties.
            /// </summary>
            RenderContextSystem = 0x00000001,

            /// <summary>
            /// To select all event data properties for the rendering context.
            /// </summary>
            RenderContextUser = 0x00000002
        }

        /// <summary>
        /// RenderEventValues needs a render context and fills a buffer of variants. RenderEventXml
        /// and RenderBookmark take a zero context and produce a UTF-16 string, which is how
        /// RenderEventToXml calls EvtRender.
        /// </summary>
        public enum RenderFlags
        {
            /// <summary>
            /// The Values buffer will be an array of variant type data. 
            /// For example, the values might include things such as event process ID (PID), event thread ID (TID), 
            /// and possibly provider-defined values (if a user context render context passed).
            /// </summary>
            RenderEventValues = 0,

            /// <summary>
            /// The Values buffer will be a NULL-terminated wide-character character string that contains the event XML. 
            /// If the wide-character character string is an empty string, 
            /// your code should assume that ERROR_EVT_RENDER_BUFFER_TOO_SMALL has occurred and retry the operation.
            /// </summary>
            RenderEventXml,

            /// <summary>
            /// he Values buffer will be be an EVT_HANDLE to a bookmark. 
            /// To get the XML fragment of the bookmark, pass the EVT_HANDLE to the EvtRender function with flags set to EvtRenderBookmark. 
            /// For more information about bookmarks, see Working with Events.
            /// </summary>
            RenderBookmark
        }

        /// <summary>
        /// Use this function to format the event message or level, task, opcode, or keyword strings defined in the publisher’s resource bundle, or provider’s resource file. 
        /// </summary>
        public enum FormatMessageFlags
        {
            /// <summary>
            /// Format the event message string from the event instance.
            /// </summary>
            FormatMessageEvent = 1,

            /// <summary>
            /// Format the event level string from the event instance.
            /// </summary>
            FormatMessageLevel,

            /// <summary>
            /// Format the event task string from the event instance.
            /// </summary>
            FormatMessageTask,

            /// <summary>
            /// Format the event opcode string from the event instance.
            /// </summary>
            FormatMessageOpcode,

            /// <summary>
            /// Format the event keyword string from the event instance.
            /// </summary>
            FormatMessageKeyword,

            /// <summary>
            /// Format the channel string from the event instance(for use if available).
            /// </summary>
            FormatMessageChannel,

            /// <summary>
            /// Format the provider string from the event instance(for use if available).
            /// </summary>
            FormatMessageProvider,

            /// <summary>
            /// Format a provider-defined message identified in the message table and passed in the MessageId parameter.
            /// </summary>
            FormatMessageId,
            /// <summary>
            /// Numbered by position after FormatMessageId (8), so this member is 9. The list starts
            /// at 1, not 0, so Event 1 through Provider 7 follow that count.
            /// </summary>
            FormatMessageXml
        }
    }
}
