/*
 * Runs the whole build from five paths: stream list and description become clip XML saved at
 * args[3], which the CLP writer then reads back.
 */
using System;

namespace ClipBuilder
{
	/// <summary>
	/// es.lst と sci.xml から clip XML を作り、続けて CLP ファイルを書き出す
	/// </summary>
	public class CClipBuilder
	{
		public static int Main(string[] args)
		{
			// Exit code 2 means wrong argument count, 1 any thrown failure, 0 success.
			if (5 != args.Length)
			{
				Console.Error.WriteLine("usage: ClipBuilder <es.lst> <sci.xml> <mark.xml> <clip.xml> <out.clp>") ;
				return 2 ;
			}
			try
			{
				new XmlConverter.CXmlConverter().Convert(args[0], args[1]).Save(args[3]) ;
				new ClpWriter.CClpWriter(args[3], args[4], args[2]).WriteCLP() ;
			}
			catch(Exception exp)
			{
				Console.Error.WriteLine(exp.Message) ;
				return 1 ;
			}
			return 0 ;
		}
	}
}
