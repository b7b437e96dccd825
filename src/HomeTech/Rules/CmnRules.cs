using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HomeTech.Rules
{
	public class RulesConsts
	{
		/// <summary>
		/// Used when a rule file has no #INTERVAL line or that line does not parse.
		/// </summary>
		public static TimeSpan RulesIntervalDefault = TimeSpan.FromSeconds(10);
	}

	public class RulesFile
	{
		public string FileName = string.Empty;
		public TimeSpan tsInterval = RulesConsts.RulesIntervalDefault;
		public DateTime dtLastTime = DateTime.Now;
		public List<RuleBase> rules = new List<RuleBase>();
	}

	public class RuleBase
	{
		public enum EnRuleType
		{
			None,
			If,
			Then,
			End,
			Item,
			Cmd
		}

		public EnRuleType RuleType = EnRuleType.None;
	}

	public class RuleItem : RuleBase
	{
		public string LeftSide = string.Empty;
		public string RightSide = string.Empty;
		public string Operation = string.Empty;
	}

	public class RuleCmd : RuleBase
	{
		public string Cmd = string.Empty;
	}
	
	public class RulesMain
	{
		public static List<RulesFile> rules = new List<RulesFile>();
		static char[] hlavniOperace = new[] { '=', '<', '>' };


		/// <summary>
		/// Files whose name starts with "!" are skipped. The list is not cleared, so loading twice
		/// adds the files again.
		/// </summary>
		public static void LoadRuleFiles(string path)
		{
			var files = Directory.GetFiles(path);
			foreach (var fileShort in files)
			{
				if (Path.GetFileNameWithoutExtension(fileShort).StartsWith("!"))
				{ continue; }

				var lines = File.ReadAllLines(fileShort);
				var rulesF = RulesMain.ParseRules(lines);
				rulesF.FileName = Path.GetFileNameWithoutExtension(fileShort);
				rules.Add(rulesF);
			}

		}

		/// <summary>
		/// Line kinds: "!" comment, "#INTERVAL n" seconds, "@" command, #IF, #THEN or #END markers,
		/// and anything else is a condition. The blocks are kept as a flat list and their order is
		/// not checked here.
		/// </summary>
		private static RulesFile ParseRules(string[] lines)
		{
			RulesFile aa = new RulesFile();
			foreach (var lineIn in lines)
			{
				var line = lineIn.Trim();
				if (string.IsNullOrWhiteSpace(line)) { continue; }
				if (line.StartsWith("!")) { continue; }
				if (line.StartsWith("#INTERVAL"))
				{
					try
					{
						// The text after the first space is parsed, e.g. "#INTERVAL 30" gives 30
						// s. A malformed value is ignored and the default stays.
						var parts = line.Substring(line.IndexOf(' '));
						aa.tsInterval = TimeSpan.FromSeconds(int.Parse(parts));
					}
					catch { }
					continue;
				}

				RuleBase bb = null;

				if (line.StartsWith("@"))
				{ bb = new RuleCmd { RuleType = RuleBase.EnRuleType.Cmd, Cmd = line }; }
				else if (line == "#IF")
				{ bb = new RuleBase { RuleType = RuleBase.EnRuleType.If }; }
				else if (line == "#THEN")
				{ bb = new RuleBase { RuleType = RuleBase.EnRuleType.Then }; }
				else if (line == "#END")
				{ bb = new RuleBase { RuleType = RuleBase.EnRuleType.End }; }
				else
				{
					RuleItem cc = new RuleItem { RuleType = RuleBase.EnRuleType.Item };
					// A condition must contain '=', '<' or '>' with a right side after it; other lines
					// are skipped. Consecutive operator characters form one operator, e.g. "temp>=20"
					// splits as "temp", ">=", "20".
					int b1 = line.IndexOfAny(hlavniOperace);
					if (b1 < 0 || hlavniOperace.Contains(line[line.Length - 1])) { continue; }
					int b2 = b1 + 1;
					while (hlavniOperace.Contains(line[b2]))
					{ b2++; }
					cc.Operation = line.Substring(b1, b2 - b1).Trim();
					cc.LeftSide = line.Substring(0, b1).Trim();
					cc.RightSide = line.Substring(b2).Trim();
					bb = cc;
				}
				if (bb != null)
				{ aa.rules.Add(bb); }
			}
			return aa;
		}
	}


}
