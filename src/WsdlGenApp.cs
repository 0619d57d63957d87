using System;
using System.IO;
using System.Reflection;

// WSDLGen generates a WSDL file from a compiled web service assembly
namespace WsdlGen
{
	using System.Web.Services.Description;
	
	[System.Runtime.InteropServices.ComVisibleAttribute(false)]
	internal class WsdlGenApp
	{
		internal enum ArgumentIndices
		{
			Assembly,
			Class,
			Output,
			Url,
			ResolvePath
		}

		/// <summary>
		/// Order must match ArgumentIndices, since optionValues is indexed by the enum's integer
		/// values.
		/// </summary>
		internal static string[] optionNames = {"/asm:","/class:","/out:","/url:", "/asmResolvePath:"};
		internal static string[] optionValues = new string[optionNames.Length];

		//List of path we will search during assembly resolution
		internal static string[] resolvePaths;

		// This method resolves external assemblies. It is the AssemblyResolve handler.
		// It receives, as arguments, the object where the event has occurred as well as 
		// the arguments passed.
		// It tries to load the named assembly as a .dll, then as an .exe,
		// from each of the /asmResolvePath directories in turn.
		static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
		{
			//build the assembly string from the parameter, ignore Location
			string[] assemblyFileParts = args.Name.Split(new Char[]{','},2);
			string dllName = assemblyFileParts[0] + ".dll";
			string exeName = assemblyFileParts[0] + ".exe";

			Assembly result = null;

			//Build the path using the passed in resolve paths
			for(int i=0;i<resolvePaths.Length;i++ )
			{
				try
				{
					// The .dll is tried first in each folder; only if that load throws is the .exe
					// tried, and the first folder that yields either wins.
					result = Assembly.LoadFrom(Path.Combine(resolvePaths[i] , dllName),Assembly.GetExecutingAssembly().Evidence);
					break;
				}
				catch
				{
					try
					{
						result = Assembly.LoadFrom(Path.Combine(resolvePaths[i] , exeName));
						break;
					}
					catch
					{
						result = null;
					}
				}
			}
			// Null tells the runtime the assembly could not be found, so the original load failure
			// is raised.
			return result;
		}

		private static bool ValidateSemantics()
		{
			try
			{
				// Massage the file path to full path
				optionValues[(int) ArgumentIndices.Output] = Path.GetFullPath(optionValues[(int) ArgumentIndices.Output]);
				optionValues[(int) ArgumentIndices.Assembly] = Path.GetFullPath(optionValues[(int) ArgumentIndices.Assembly]);

				//Parse semi-coma delimited string, containing paths to reference assemblies
				resolvePaths = optionValues[(int) ArgumentIndices.ResolvePath].Split(new char[]{';'});

				//Ensure that all tokens are fully qualified paths
				for(int i=0; i<resolvePaths.Length; i++ )
				{
					// A relative path is resolved against the current directory now, so later
					// loads do not depend on where it changes to.
					resolvePaths[i]=Path.GetFullPath(resolvePaths[i]);
				}
			}
			catch 
			{
				// Any path that GetFullPath rejects, or a missing option left null, ends here and
				// triggers the usage text.
				return false;
			}

			return true;
		}

		private static bool ParseArguments(string[] args)
		{
			// Exactly five arguments are required, one per option; any other count shows usage.
			if (args.Length != optionNames.Length)
			{
				return false;
			}

			for (int i = 0; i < args.Length; ++i)
			{
				for (int j = 0; j < optionNames.Length; ++j)
				{
					try 
					{
						// Substring throws when the argument is shorter than the option name; the
						// empty catch treats that as no match. A repeated option keeps its last
						// value, and an unrecognised argument still counts toward the five.
						if (args[i].Substring(0, optionNames[j].Length) == optionNames[j])
						{
							optionValues[j] = args[i].Substring(optionNames[j].Length);
						}
					}
					catch 
					{
						// substr failed...
					}
				}
			}

			return true;
		}

		[STAThread]
		static void Main(string[] args)
		{
			// Set up the assembly resolution callbacks
			AppDomain myDomain = AppDomain.CurrentDomain;
			// Registered before anything is loaded so that references of the service assembly are
			// looked up in the resolve paths.
			myDomain.AssemblyResolve += new ResolveEventHandler( MyResolveEventHandler );

			if (!ParseArguments(args) || !ValidateSemantics())
			{
				Console.WriteLine("WSDLGen: Generates a WSDL file from compiled webservice assembly.");
				Console.WriteLine();
				Console.WriteLine("USAGE: wsdlgen.exe /asm:file.dll /class:Namespace.Classname /out:File.wsdl /url:http://url /asmResolvePath:path1;path2[;path3;path4]");
				Console.WriteLine();
				Console.WriteLine("    /asm:            Use the assembly file.dll");			
				Console.WriteLine("    /class:          Class name of the web service");
				Console.WriteLine("    /out:            Send output to the specified file");
				Console.WriteLine("    /url:            Point the WSDL to the given URL");
				Console.WriteLine("    /asmResolvePath: Semi-colon-delimited list of paths to reference assemblies");
				return;
			}
			Console.WriteLine();
			ServiceDescriptionReflector reflector = new ServiceDescriptionReflector();
			Assembly wsFile=null;
			Type webService=null;


			try
			{
				wsFile = Assembly.LoadFrom(optionValues[(int) ArgumentIndices.Assembly],Assembly.GetExecutingAssembly().Evidence);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("WSDLGen: Could not load assembly \"" + optionValues[(int) ArgumentIndices.Assembly] + "\"");
				Console.Error.WriteLine(e.Message);
				return;
			}

			// Lookup is case-sensitive and returns null rather than throwing when the name is not
			// found.
			webService = wsFile.GetType(optionValues[(int) ArgumentIndices.Class],false,false);
			if (webService == null)
			{
				Console.Error.WriteLine("WSDLGen: No web service found in class \"" + optionValues[(int) ArgumentIndices.Class] + "\".");
				return;
			}
			try
			{
				reflector.Reflect(webService, optionValues[(int) ArgumentIndices.Url]);
			}
			catch
			{
				Console.Error.WriteLine("WSDLGen: Error in reflecting the web service. Referenced assemblies may be missing.");
				return;
			}

			// Only the first generated description is written; any others are dropped.
			ServiceDescription myDescr = reflector.ServiceDescriptions[0];

			myDescr.Write(optionValues[(int) ArgumentIndices.Output]);
			
			Console.WriteLine("WSDLGen: Wrote WSDL for " + optionValues[(int) ArgumentIndices.Url] + "/" + myDescr.Services[0].Name
									+ " to " + optionValues[(int) ArgumentIndices.Output]);
			Console.WriteLine("WSDLGen: Done.");
			Console.WriteLine("");
		}
	}
}
