/*
 * Gives interpreter programs access to the OpenAI chat service through the OpenAI_API client in
 * two styles. InputChat sends a single request built from system instructions and a prompt and
 * blocks until the result arrives. The conversation methods need CreateConversation to be called
 * first; they build up a Conversation, and GetResponseFromChatbot fetches its next reply. Failures
 * are caught, stored as text in error and raised as Denied, and the string-returning calls return
 * an empty string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using OpenAI_API;
using OpenAI_API.Chat;
using OpenAI_API.Models;
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Liquid;

namespace BrivoZo.Liquid
{
    public class Chat : Object
    {
        protected OpenAIAPI api;
        protected Model model;
        /// <summary>
        /// Null until CreateConversation succeeds; the Append and response calls all go through it.
        /// </summary>
        protected Conversation chat;
        /// <summary>
        /// Holds an empty string while a reply is pending; getResponse fills it in.
        /// </summary>
        protected string response;
        protected string error;

        public Model Model => model;

        public string Error => error;

        public Chat(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect() => "Chat";

        public void Constructor()
        {
            base.Constructor();

            if (!Program.HasOpenAI) // user has removed required dependency
            {
                RaiseError(ErrorCode.NoCopilot);
                return;
            }

            error = "";

            try
            {
                api = new OpenAIAPI(Program.OpenAIAPIKey);
                api.ApiUrlFormat = Program.OpenAIApiUrlFormat;
            }
            catch (Exception e)
            {
                error = e.ToString();
                RaiseError(ErrorCode.Denied);
                return;
            }

            model = Model.ChatGPTTurbo;
        }

        /// <summary>
        /// Because this is async void, it reports only through response and error. Both are cleared
        /// first so that an earlier reply or failure is not read as the result of this call.
        /// </summary>
        private async void getResponse()
        {
            error = "";
            response = "";

            try
            {
                response = await chat.GetResponseFromChatbotAsync();
                // Example: "a\r\nb\nc" becomes "a\rb\rc"; the \r\n pairs are replaced first so
                // that they do not turn into two breaks.
                response = response.Replace("\r\n", "\r").Replace("\n", "\r"); // since we're in Basic
            }
            catch (Exception e)
            {
                error = e.ToString();
                RaiseError(ErrorCode.Denied);
            }
        }

        public void SetModel(Model model)
        {
            this.model = model;
        }

        public string InputChat(string prompt, string[] instructions = null, double temperature = 0.1, int maxTokens = 4000, Model model = null)
        {
            // maxTokens must lie between 16 and 4000 inclusive; 10, for example, raises
            // IllegalQuantity and returns an empty string.
            if (maxTokens < 16 || maxTokens > 4000)
            {
                RaiseError(ErrorCode.IllegalQuantity);
                return "";
            }

            try
            {
                if (model == null)
                {
                    model = this.model;
                }

                List<ChatMessage> messages = new List<ChatMessage>();

                if (instructions != null)
                {
                    for (int i = 0; i < instructions.Length; i++)
                    {
                        // Blank or whitespace-only instructions are skipped, and the rest are
                        // added as system messages in their given order, ahead of the user prompt.
                        string instruction = instructions[i].Trim();

                        if (instruction != "")
                        {
                            messages.Add(new ChatMessage(ChatMessageRole.System, instruction));
                        }
                    }
                }

                messages.Add(new ChatMessage(ChatMessageRole.User, prompt));

                // Blocks on .Result, so any failure in the request shows up as an exception caught
                // below.
                var result = api.Chat.CreateChatCompletionAsync(new ChatRequest()
                {
                    Model = model,
                    Temperature = temperature,
                    MaxTokens = maxTokens,
                    Messages = messages,
                }).Result;

                return result.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
                RaiseError(ErrorCode.Denied);
                return "";
            }
        }

        public void CreateConversation()
        {
            try
            {
                // Replaces any earlier conversation, together with the messages added to it.
                chat = api.Chat.CreateConversation(); // default request
            }
            catch (Exception e)
            {
                error = e.ToString();
                RaiseError(ErrorCode.Denied);
            }
        }

        public void SystemMessage(string content)
        {
            try
            {
                chat.AppendSystemMessage(content);
            }
            catch (Exception e)
            {
                error = e.ToString();
                RaiseError(ErrorCode.Denied);
            }
        }

        public void UserInput(string content)
        {
            try
            {
                chat.AppendUserInput(content);
            }
            catch (Exception e)
            {
                error = e.ToString();
                RaiseError(ErrorCode.Denied);
            }
        }

        public void ExampleChatbotOutput(string content)
        {
            try
            {
                chat.AppendExampleChatbotOutput(content);
            }
            catch (Exception e)
            {
                error = e.ToString();
                RaiseError(ErrorCode.Denied);
            }
        }

        /// <summary>
        /// Starts getResponse, then yields the thread in a loop until the response is non-empty or
        /// an error has been recorded.
        /// </summary>
        public string GetResponseFromChatbot()
        {
            try
            {
                getResponse();

                while (response == "")
                {
                    Thread.Sleep(0);

                    if (error != "")
                    {
                        RaiseError(ErrorCode.Denied);
                        return "";
                    }
                }

                return response;
            }
            catch (Exception e)
            {
                error = e.ToString();
                RaiseError(ErrorCode.Denied);
                return "";
            }
        }

        /// <summary>
        /// Drops the client and the conversation after the base shutdown.
        /// </summary>
        protected override void shutdown()
        {
            base.shutdown();
            api = null;
            chat = null;
        }
    }
}
