/*
 * Implements the BASIC commands that talk to OpenAI chat models through three helpers. The chat
 * helper answers one-shot questions, the chatbot helper holds a conversation between statements,
 * and the code helper generates BASIC programs. Every command first requires HasOpenAI and then
 * pops its arguments from vmStack in reverse of their source order. Any text result is passed
 * through cleanText before it is pushed. Generated code is split into numbered lines, which are
 * either loaded into the empty program with a programChanged event or stored in a string array.
 * The accepted model names are "gpt35" and "gpt4", and the Ex forms also accept "default", which
 * keeps the helper's current model.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections.Generic;
using OpenAI_API.Models;

namespace BrivoZo.Liquid
{
	using OpenAI_API.Chat;
	using System.Linq;

	public partial class BasicInterpreter : AppletKit
	{
		/// <summary>
		/// A one-shot question with fixed settings: no context, temperature 0.1, at most 4000
		/// tokens and the GPT-4 model, whatever model chat currently has.
		/// </summary>
		private bool cmdChat()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			string input = (string)vmStack.Pop().String;
			string result = chat.InputChat(input, null, 0.1, 4000, OpenAI_API.Models.Model.GPT4);
			result = cleanText(result);
			vmStack.Push(new Value(result));
			return false;
		}

		private bool cmdChatEx()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			// Arguments come off the stack last first, so the source order is input, context,
			// temperature, maxTokens, name. All five are popped before any check, so they are
			// consumed even when an error is raised.
			string name = vmStack.Pop().String;
			// The cast truncates, so 15.9 becomes 15 and is then rejected by the range check.
			int maxTokens = (int)vmStack.Pop().Real;
			double temperature = vmStack.Pop().Real;
			string context = vmStack.Pop().String;
			string input = vmStack.Pop().String;
			// Starts from chat's current model so that "default" sends the request with it
			// unchanged. The name is checked before maxTokens, so a bad name is reported even when
			// maxTokens is also out of range.
			OpenAI_API.Models.Model model = chat.Model;
			switch (name)
			{
				case "gpt35":
					{
						model = OpenAI_API.Models.Model.ChatGPTTurbo;
					}
					break;

				case "gpt4":
					{
						model = OpenAI_API.Models.Model.GPT4;
					}
					break;

				case "default":
					{
					}
					break;

				default:
					{
						throw new BasicException( BasicError.KeyNotFound, name);
					}
			}
			// Accepts 16 to 4000 inclusive.
			if (maxTokens < 16 || maxTokens > 4000)
			{
				throw new BasicException( BasicError.IllegalQuantity);
			}
			// The context string becomes the array of context entries, with comma, newline and
			// double quote passed to Util.SplitText.
			string[] ctx = Util.SplitText(context, ',', '\n', '"').ToArray();
			string result = chat.InputChat(input, ctx, temperature, maxTokens, model);
			result = cleanText(result);
			vmStack.Push(new Value(result));
			return false;
		}

		private bool cmdChatModel()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			
			string name = vmStack.Pop().String;
			// Changes chat's model for later calls. Unlike cmdChatEx there is no "default" case
			// here, so that name raises KeyNotFound.
			switch (name)
			{
				case "gpt35":
					{
						chat.SetModel(OpenAI_API.Models.Model.ChatGPTTurbo);
					}
					break;

				case "gpt4":
					{
						chat.SetModel(OpenAI_API.Models.Model.GPT4);
					}
					break;

				default:
					{
						throw new BasicException( BasicError.KeyNotFound, name);
					}
			}
			return false;
		}

		/// <summary>
		/// The chatbot calls take no conversation argument, so the conversation they build lives
		/// inside chatbot and carries over from one statement to the next. This command starts a
		/// new one.
		/// </summary>
		private bool cmdChatbotNew()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			chatbot.CreateConversation();
			return false;
		}

		private bool cmdChatbotInstruct()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			string system = (string)vmStack.Pop().String;
			chatbot.SystemMessage(system);
			return false;
		}

		private bool cmdChatbotInput()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			string input = (string)vmStack.Pop().String;
			chatbot.UserInput(input);
			return false;
		}

		private bool cmdChatbotExampleOutput()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			string output = (string)vmStack.Pop().String;
			chatbot.ExampleChatbotOutput(output);
			return false;
		}

		/// <summary>
		/// Asks for a reply to the conversation built so far and pushes it as a string after
		/// cleanText.
		/// </summary>
		private bool cmdChatbotResponse()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			string response = chatbot.GetResponseFromChatbot();
			response = cleanText(response);
			vmStack.Push(new Value(response));
			return false;
		}

		/// <summary>
		/// Sets the model the chatbot conversation uses; only "gpt35" and "gpt4" are accepted.
		/// </summary>
		private bool cmdChatbotModel()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			string name = vmStack.Pop().String;
			switch (name)
			{
				case "gpt35":
					{
						chatbot.SetModel(OpenAI_API.Models.Model.ChatGPTTurbo);
					}
					break;

				case "gpt4":
					{
						chatbot.SetModel(OpenAI_API.Models.Model.GPT4);
					}
					break;

				default:
					{
						throw new BasicException( BasicError.KeyNotFound, name);
					}
			}
			return false;
		}

		/// <summary>
		/// Replaces the program with the generated lines. Key 0 holds a comment quoting the prompt,
		/// and each line that starts with digits becomes a program line keyed by that number. Its
		/// text is taken from after the one character that follows the digits.
		/// </summary>
		private void updateProgramAI(string prompt, string[] lines)
		{
			program.Clear();
			program.Add(0, "' AI Generated: \""+prompt+"\"");
			foreach (string line in lines)
			{
				int i = 0;
				string number = "";
				// Collects the leading digits, and i ends at the first non-digit. For "20 PRINT
				// X", number is "20", i is 2 and the source kept is "PRINT X".
				for (i = 0; i < line.Length; i++)
				{
					if (!char.IsDigit(line[i]))
					{
						break;
					}
					number += line[i];
				}
				// Drops lines with no leading number, and lines with nothing after the character
				// past the number, such as "20" or "20 ".
				if (number != "" && i+1 < line.Length)
				{
					int lineNumber = Util.Int(number);
					if (!program.ContainsKey(lineNumber))
					{
						string source = line.Substring(i+1);
						program.Add(lineNumber, source);
					}
				}
			}
			BroadcastEvent("programChanged", "");
		}

		private bool cmdCode()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			// Refuses to overwrite a program already in memory. It prints an error and returns
			// normally instead of throwing.
			if (program.Count != 0)
			{
				basicView.TextPrintError("Program Already In Memory error");
				return false;
			}
			string input = (string)vmStack.Pop().String;
			// Uses codeGenerationRules as the context, with temperature 0, 4000 tokens and GPT-4.
			string codeResult = code.InputChat(input, codeGenerationRules, 0, 4000, OpenAI_API.Models.Model.GPT4);
			codeResult = cleanText(codeResult);
			// Lines are split at carriage returns before being parsed for line numbers.
			string[] codeLines = codeResult.Split('\r');
			updateProgramAI(input, codeLines);
			return false;
		}

		private bool cmdCodeEx()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			if (program.Count != 0)
			{
				basicView.TextPrintError("Program Already In Memory error");
				return false;
			}
			// Same argument order and checks as cmdChatEx, but sent through the code helper and
			// with the result loaded into the program.
			string name = vmStack.Pop().String;
			int maxTokens = (int)vmStack.Pop().Real;
			double temperature = vmStack.Pop().Real;
			string context = vmStack.Pop().String;
			string input = vmStack.Pop().String;
			OpenAI_API.Models.Model model = code.Model;
			switch (name)
			{
				case "gpt35":
					{
						model = OpenAI_API.Models.Model.ChatGPTTurbo;
					}
					break;

				case "gpt4":
					{
						model = OpenAI_API.Models.Model.GPT4;
					}
					break;

				case "default":
					{
					}
					break;

				default:
					{
						throw new BasicException( BasicError.KeyNotFound, name);
					}
			}
			if (maxTokens < 16 || maxTokens > 4000)
			{
				throw new BasicException( BasicError.IllegalQuantity);
			}
			string[] ctx = Util.SplitText(context, ',', '\n', '"').ToArray();
			string codeResult = code.InputChat(input, ctx, temperature, maxTokens, model);
			codeResult = cleanText(codeResult);
			string[] codeLines = codeResult.Split('\r');
			updateProgramAI(input, codeLines);
			return false;
		}

		/// <summary>
		/// Stores generated code in the string array named by name instead of in the program.
		/// Element 0 holds the header comment, and each numbered line is kept as number, space,
		/// text in the order received, with duplicates kept.
		/// </summary>
		private void updateArrayAI(string name, string prompt, string[] lines)
		{
			bool inLocal = arrLookup(name, out Array array, true);
			// Only string arrays can take the lines; any other type raises TypeMismatch before any
			// work is done.
			if (array.VariableType != VariableType.String)
			{
				throw new BasicException( BasicError.TypeMismatch);
			}
			List<string> code = new List<string>();
			code.Add("0 ' AI Generated: \""+prompt+"\"");
			foreach (string line in lines)
			{
				int i = 0;
				string number = "";
				for (i = 0; i < line.Length; i++)
				{
					if (!char.IsDigit(line[i]))
					{
						break;
					}
					number += line[i];
				}
				if (number != "" && i+1 < line.Length)
				{
					int lineNumber = Util.Int(number);
					string source = line.Substring(i+1);
					// The number is rebuilt from Util.Int, so the stored text is the parsed number
					// followed by one space and the source.
					code.Add($"{lineNumber} {source}");
				}
			}
			int n = code.Count;
			// The array is resized to exactly the line count, header included, so 3 numbered lines
			// give 4 elements.
			vmReDimArray(name, new int[] { n }, false);
			// The array is looked up again after the resize, in the table that arrLookup reported,
			// so the writes go to the array the resize left there.
			array = inLocal ? localArrays[name] : arrays[name];
			Variable[] vars = array.Items;
			for (int i = 0; i < n; i++)
			{
				Value value = new Value(code[i]);
				vars[i].Value = value;
			}
		}

		private bool cmdCodeTo()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			// Source order is prompt, then array name. The program in memory is not touched, so it
			// is not checked.
			string numberedArray = vmStack.Pop().String;
			string input = (string)vmStack.Pop().String;
			string codeResult = code.InputChat(input, codeGenerationRules, 0, 4000, OpenAI_API.Models.Model.GPT4);
			codeResult = cleanText(codeResult);
			string[] codeLines = codeResult.Split('\r');
			updateArrayAI(numberedArray, input, codeLines);
			return false;
		}

		private bool cmdCodeExTo()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			// Source order is input, context, temperature, maxTokens, name, then the array name,
			// which is popped first.
			string numberedArray = (string)vmStack.Pop().String;
			string name = vmStack.Pop().String;
			int maxTokens = (int)vmStack.Pop().Real;
			double temperature = vmStack.Pop().Real;
			string context = vmStack.Pop().String;
			string input = vmStack.Pop().String;
			OpenAI_API.Models.Model model = code.Model;
			switch (name)
			{
				case "gpt35":
					{
						model = OpenAI_API.Models.Model.ChatGPTTurbo;
					}
					break;

				case "gpt4":
					{
						model = OpenAI_API.Models.Model.GPT4;
					}
					break;

				case "default":
					{
					}
					break;

				default:
					{
						throw new BasicException( BasicError.KeyNotFound, name);
					}
			}
			if (maxTokens < 16 || maxTokens > 4000)
			{
				throw new BasicException( BasicError.IllegalQuantity);
			}
			string[] ctx = Util.SplitText(context, ',', '\n', '"').ToArray();
			string codeResult = code.InputChat(input, ctx, temperature, maxTokens, model);
			codeResult = cleanText(codeResult);
			string[] codeLines = codeResult.Split('\r');
			updateArrayAI(numberedArray, input, codeLines);
			return false;
		}

		/// <summary>
		/// Sets the model for the code helper, which cmdCodeEx and cmdCodeExTo start from; cmdCode
		/// and cmdCodeTo pass GPT-4 regardless.
		/// </summary>
		private bool cmdCodeModel()
		{
			if (!HasOpenAI)
			{
				throw new BasicException(BasicError.NoCopilot);
			}
			string name = vmStack.Pop().String;
			switch (name)
			{
				case "gpt35":
					{
						code.SetModel(OpenAI_API.Models.Model.ChatGPTTurbo);
					}
					break;

				case "gpt4":
					{
						code.SetModel(OpenAI_API.Models.Model.GPT4);
					}
					break;

				default:
					{
						throw new BasicException( BasicError.KeyNotFound, name);
					}
			}
			return false;
		}
	}
}
