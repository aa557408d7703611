/*
 * Reads the custom menu definition from the device as XML text. StartReadMenu runs
 * StartReadMenuIterator through RunCommandList. The iterator enters custom menu wizard mode and
 * receives a header that gives the page count. It then receives and acks that many pages, joining
 * their Xml fragments. The joined text is re-indented through XmlDocument, and its quoted
 * True/False values are lowercased before the text is stored and the callback is invoked; a failed
 * step goes to the handler, which sets Ex and calls the callback.
 */
using System;
using Devices.Communication.Interfaces.Protocol;
using Devices.Communication.Selsania.Protocol;
using Devices.Communication.Selsania.Protocol.Command;
using Devices.Communication.Selsania.Protocol.Message;
using Devices.Communication.Protocol;
using Devices.Communication.Protocol.Command;
using Devices.Communication.Protocol.Message;
using StringBuilder = System.Text.StringBuilder;
using System.Xml;
using System.IO;

namespace Devices.Communication.Selsania.Toolkit
{
	public static class ProtocolGUICommStartReadMenuExt
	{
		public class GUICommStartReadMenuContext : ToolkitResult
		{
			private IProtocol _Proto = null;
			public IProtocol Proto
			{
				get
				{
					return Throws(_Proto);
				}
				internal set
				{
					_Proto= value;
				}
			}

			internal Action<GUICommStartReadMenuContext> Callback { get; set; }

			private string _Xml = string.Empty;
			public string Xml
			{
				get
				{
					return Throws(_Xml);
				}
				internal set
				{
					_Xml = value;
				}
			}
		}

		public static void StartReadMenu( this IProtocol proto, Action<GUICommStartReadMenuContext> callback )
		{
			var context = new GUICommStartReadMenuContext
			{
				Proto = proto,
				Callback = callback
			};

			proto.ModeHint = 1L;
			proto.RunCommandList( StartReadMenuIterator, context, msg => true, (failedCmd, ex) =>
			    {
			        if( ex == null )
			            ex = new CommandBatchException( failedCmd );
			        context.Ex = ex;
			        callback( context );
			    } );
		}

		private static System.Collections.Generic.IEnumerator<AtomicCommand> StartReadMenuIterator( object context )
		{
			GUICommStartReadMenuContext ctx = (GUICommStartReadMenuContext)context;
			int numXmlPages = 0;
			string xml = string.Empty;

			// Any command ErrorGuard returns runs before wizard mode; a null result adds no step.
			AtomicCommand error_gc = global::ToolkitHelpers.ErrorGuard( ctx.Proto );
			if( error_gc != null )
			{
				yield return error_gc;
			}

			yield return new AtomicCommand
			{
				Command=_=>GuiCommand.CustomMenuWizardMode,
				JunkMessageTolerance=2,
				Result=ExpectedType.Is<GuiAckMessage>()
			};

			yield return new AtomicCommand
			{
				Command=_=>new NopCommand(),
				JunkMessageTolerance=2,
				Result=ExpectedType.Is<GuiXmlHeaderMessage>(),
				OnExpectedResult=(result,msg)=>
				{
					if( result == CommandResult.Ok )
					{
						// numXmlPages is a captured local. The for loop below reads it only after
						// the runner resumes the iterator, so it sees the count stored here.
						numXmlPages = ((GuiXmlHeaderMessage)msg).XmlPageCount;
					}
				}
			};

			ctx.Proto.SendQuick( GuiCommand.Ack( GuiMessageCategory.PANEL_REQUEST, GuiXmlHeaderMessage.GUI_MESSAGE_CODE ) );

			// With zero pages, xml stays empty, LoadXml throws XmlException, and the catch keeps
			// the empty text.
			for( int xml_i = 0; xml_i < numXmlPages; ++xml_i )
			{
				yield return new AtomicCommand
				{
					Command = _ => new NopCommand(),
					JunkMessageTolerance = 2,
					Result = ExpectedType.Is<GuiXmlPageMessage>(),
					OnExpectedResult = ( result, msg ) =>
					{
						if( result == CommandResult.Ok )
						{
							xml += ( (GuiXmlPageMessage)msg ).Xml;
						}
					}
				};
				ctx.Proto.SendQuick( GuiCommand.Ack( GuiMessageCategory.PANEL_REQUEST, GuiXmlHeaderMessage.GUI_MESSAGE_CODE ) );

			}

			// Prettify XML and remove the BOM (\uFEFF)
			MemoryStream xml_stream = new MemoryStream();
			XmlTextWriter xmlout = new XmlTextWriter( xml_stream, System.Text.Encoding.Unicode );

			XmlDocument document = new XmlDocument();
			// With no resolver, LoadXml resolves no external DTDs or entities.
			document.XmlResolver = null;
			try
			{
				document.LoadXml( xml );
				xmlout.Formatting = Formatting.Indented;
				document.WriteContentTo( xmlout );
				xmlout.Flush();

				xml_stream.Flush();
				// Rewinding is required; otherwise ReadToEnd starts at the end of the written data
				// and returns nothing.
				xml_stream.Position = 0;

				StreamReader reader = new StreamReader( xml_stream );
				ctx.Xml = reader.ReadToEnd();
			}
			catch( XmlException )
			{
				// Attribute values may contain binary data and be invalid UTF8
				// In this case, just use the old xml with non-printable characters
				ctx.Xml = xml;
			}
			// This runs on both the formatted and the raw path; for example, enabled="True"
			// becomes enabled="true".
			ctx.Xml = ctx.Xml.Replace( "\"False\"", "\"false\"" ).Replace( "\"True\"", "\"true\"" );
			ctx.Callback( ctx );
		}
	}
}
