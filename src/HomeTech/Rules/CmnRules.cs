/*
 * Loads rule files from a folder into RulesMain.rules, one RulesFile per file. Each file becomes a
 * flat list of markers (#IF, #THEN, #END), commands starting with "@" and condition items split
 * around a comparison operator. An "#INTERVAL n" line sets the file's interval in seconds. Files
 * and lines starting with "!" are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HomeTech.Rules
{
	public class RulesConsts
	{
		public static TimeSpan RulesIntervalDefault = TimeSpan.FromSeconds(10);
	}

	public class RulesFile
	{
		public string FileName = string.Empty;
		/// <summary>
		/// Stays at 10 seconds unless the file has a parsable #INTERVAL line.
		/// </summary>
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
		/// <summary>
		/// LoadRuleFiles appends to this list and does not clear it.
		/// </summary>
		public static List<RulesFile> rules = new List<RulesFile>();
		static char[] hlavniOperace = new[] { '=', '<', '>' };


		public static void LoadRuleFiles(string path)
		{
			var files = Directory.GetFiles(path);
			foreach (var filePath in files)
			{
				// A "!" prefix on the file name excludes the whole file, e.g. "!old.txt".
				if (Path.GetFileNameWithoutExtension(filePath).StartsWith("!"))
				{ continue; }

				var lines = File.ReadAllLines(filePath);
				var rulesF = RulesMain.ParseRules(lines);
				rulesF.FileName = Path.GetFileNameWithoutExtension(filePath);
				rules.Add(rulesF);
			}

		}

		private static RulesFile ParseRules(string[] lines)
		{
			RulesFile rulesFile = new RulesFile();
			foreach (var lineIn in lines)
			{
				var line = lineIn.Trim();
				if (string.IsNullOrWhiteSpace(line)) { continue; }
				if (line.StartsWith("!")) { continue; }
				if (line.StartsWith("#INTERVAL"))
				{
					try
					{
						// For "#INTERVAL 30" the substring is " 30", which int.Parse accepts with
						// its leading space, giving 30 seconds; with no space IndexOf gives -1,
						// Substring throws, and the catch keeps the current interval.
						var intervalStr = line.Substring(line.IndexOf(' '));
						rulesFile.tsInterval = TimeSpan.FromSeconds(int.Parse(intervalStr));
					}
					catch { }
					continue;
				}

				RuleBase rule = null;

				if (line.StartsWith("@"))
				{ rule = new RuleCmd { RuleType = RuleBase.EnRuleType.Cmd, Cmd = line }; }
				else if (line == "#IF")
				{ rule = new RuleBase { RuleType = RuleBase.EnRuleType.If }; }
				else if (line == "#THEN")
				{ rule = new RuleBase { RuleType = RuleBase.EnRuleType.Then }; }
				else if (line == "#END")
				{ rule = new RuleBase { RuleType = RuleBase.EnRuleType.End }; }
				else
				{
					RuleItem ruleItem = new RuleItem { RuleType = RuleBase.EnRuleType.Item };
					// A condition must contain '=', '<' or '>' with a right side after it; other lines
					// are skipped. Consecutive operator characters form one operator, e.g. "temp>=20"
					// splits as "temp", ">=", "20".
					int operStart = line.IndexOfAny(hlavniOperace);
					// Rejecting a line that ends in an operator character lets the scan below stop
					// before the end of the string.
					if (operStart < 0 || hlavniOperace.Contains(line[line.Length - 1])) { continue; }
					int operEnd = operStart + 1;
					// Safe to index here because the last character is known not to be an
					// operator.
					while (hlavniOperace.Contains(line[operEnd]))
					{ operEnd++; }
					ruleItem.Operation = line.Substring(operStart, operEnd - operStart).Trim();
					ruleItem.LeftSide = line.Substring(0, operStart).Trim();
					ruleItem.RightSide = line.Substring(operEnd).Trim();
					rule = ruleItem;
				}
				if (rule != null)
				{ rulesFile.rules.Add(rule); }
			}
			return rulesFile;
		}
	}


}
