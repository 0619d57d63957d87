/*
 * Compiles a small web service whose Move method takes a Point type built into a separate
 * assembly, then runs wsdlgen.exe under mono as a child process and checks its output, its errors
 * and the WSDL file it writes. Each test works in a fresh temporary folder, so tests don't share
 * files.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Xunit;

namespace WsdlGen.Tests
{
	public class WsdlGenTests
	{
		/// <summary>
		/// Point is not defined in this source, so compiling it needs the separately built Point
		/// assembly, and the tool must resolve that assembly when it reflects the service.
		/// </summary>
		const string service = "using System.Web.Services;\nnamespace Demo {\n[WebService(Namespace=\"http://demo/\")]\npublic class Calc : WebService {\n"
			+ "\t[WebMethod] public int Add(int a, int b) { return a + b; }\n\t[WebMethod] public Point Move(Point p) { return p; }\n}}\n";
		const string url = "http://localhost/calc";

		// Compiles source into dir/file, referencing System.Web.Services and the given assemblies
		static string Compile(string dir, string file, string source, params string[] references)
		{
			Directory.CreateDirectory(dir);
			CompilerParameters options = new CompilerParameters(new string[] {"System.dll", "System.Web.Services.dll"}, Path.Combine(dir, file));
			options.ReferencedAssemblies.AddRange(references);
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
			// Any compile error fails the test here, before the tool is run.
			Assert.False(results.Errors.HasErrors);
			return options.OutputAssembly;
		}

		static string NewFolder()
		{
			// The "N" format gives 32 hex digits with no hyphens, so each call yields a new folder
			// name.
			return Path.Combine(Path.GetTempPath(), "wsdlgen-" + Guid.NewGuid().ToString("N"));
		}

		// Runs wsdlgen.exe under mono as its users do and returns standard output and standard error
		static string[] Run(params string[] args)
		{
			// Each argument is wrapped in quotes so paths with spaces stay one argument, e.g.
			// ("/a", "/b") becomes mono "<base>/wsdlgen.exe" "/a" "/b".
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wsdlgen.exe") + "\" \"" + string.Join("\" \"", args) + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			using (Process process = Process.Start(start))
			{
				string error = process.StandardError.ReadToEndAsync().Result;
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// Callers index 0 for standard output and 1 for standard error.
				return new string[] {output, error};
			}
		}

		// Compiles the service into dir, with the Point type its Move method uses compiled into dir/build/<types>
		static string CompileService(string dir, string types)
		{
			// The path of the built Point assembly becomes a reference of the service compile; a
			// .exe name still yields a library, since nothing asks for an executable.
			string point = Compile(Path.Combine(dir, "build"), types, "public class Point { public int X; public int Y; }");
			return Compile(dir, "Svc.dll", service, point);
		}

		[Fact]
		public void Generate()
		{
			string dir = NewFolder();
			string asm = CompileService(dir, "Types.dll");
			string wsdl = Path.Combine(dir, "calc.wsdl");
			// The resolve path points at build, where Point sits next to nothing else.
			string[] result = Run("/asm:" + asm, "/class:Demo.Calc", "/out:" + wsdl, "/url:" + url, "/asmResolvePath:" + Path.Combine(dir, "build"));

			Assert.Contains("WSDLGen: Wrote WSDL for " + url + "/Calc to " + wsdl, result[0]);
			Assert.Contains("WSDLGen: Done.", result[0]);
			string text = File.ReadAllText(wsdl);
			Assert.Contains("<wsdl:operation name=\"Add\">", text);
			Assert.Contains("<wsdl:operation name=\"Move\">", text);
			Assert.Contains("<soap:address location=\"" + url + "\" />", text);
		}

		[Theory]
		[InlineData("Types.dll", true)]
		[InlineData("Types.exe", true)]
		[InlineData("Types.dll", false)]
		public void ResolveReferencedAssembly(string types, bool found)
		{
			string dir = NewFolder();
			string asm = CompileService(dir, types);
			string lib = Path.Combine(dir, "lib");
			Directory.CreateDirectory(lib);
			if (found)
			{
				File.Move(Path.Combine(dir, "build", types), Path.Combine(lib, types));
			}
			string wsdl = Path.Combine(dir, "calc.wsdl");
			// The resolve path lists a folder that doesn't exist, then lib, split by ';'. Point is
			// found only when it was moved into lib; otherwise it stays in build, which isn't
			// searched.
			string[] result = Run("/asm:" + asm, "/class:Demo.Calc", "/out:" + wsdl, "/url:" + url, "/asmResolvePath:" + Path.Combine(dir, "none") + ";" + lib);

			Assert.Equal(found, File.Exists(wsdl));
			// The WSDL file and the missing-reference error must be mutually exclusive: a file
			// exists exactly when no error is reported.
			Assert.Equal(!found, result[1].Contains("WSDLGen: Error in reflecting the web service. Referenced assemblies may be missing."));
		}

		[Fact]
		public void Usage()
		{
			string dir = NewFolder();
			string asm = CompileService(dir, "Types.dll");
			string wsdl = Path.Combine(dir, "calc.wsdl");
			// Without /asmResolvePath, or with the unknown /resolve option in its place, usage
			// goes to standard output and no file is written.
			Assert.Contains("USAGE: wsdlgen.exe /asm:file.dll", Run("/asm:" + asm, "/class:Demo.Calc", "/out:" + wsdl, "/url:" + url)[0]);
			Assert.Contains("USAGE: wsdlgen.exe /asm:file.dll", Run("/asm:" + asm, "/class:Demo.Calc", "/out:" + wsdl, "/url:" + url, "/resolve:" + dir)[0]);
			Assert.False(File.Exists(wsdl));
		}

		[Fact]
		public void ErrorReports()
		{
			string dir = NewFolder();
			string asm = CompileService(dir, "Types.dll");
			string text = Path.Combine(dir, "notes.txt");
			// A file that exists but isn't an assembly must give the load error.
			File.WriteAllText(text, "not an assembly");

			Assert.Contains("WSDLGen: Could not load assembly \"" + text + "\"", Run("/asm:" + text, "/class:Demo.Calc", "/out:" + Path.Combine(dir, "a.wsdl"), "/url:" + url, "/asmResolvePath:" + dir)[1]);
			Assert.Contains("WSDLGen: No web service found in class \"Demo.Missing\".", Run("/asm:" + asm, "/class:Demo.Missing", "/out:" + Path.Combine(dir, "b.wsdl"), "/url:" + url, "/asmResolvePath:" + dir)[1]);
		}
	}
}
