/*
 * Wraps the OpenAI_API image endpoint so an interpreter loop can produce an image file by polling.
 * Constructor builds the client from program settings and selects DALL-E 3. CreateImageFile is a
 * three-step state machine meant to be called repeatedly with the same arguments: the first call
 * starts create as a fire-and-forget async request, the following calls wait until imageResult or
 * error is set, and the final step decodes the base64 image and writes it to path. state persists
 * across calls and returns to 0 once a file is written.
 */
using System;
using System.IO;
using OpenAI_API;
using OpenAI_API.Images;
using OpenAI_API.Models;
using BrivoZo;
using BrivoZo.Exec;
using BrivoZo.Liquid;

namespace BrivoZo.Liquid
{
    public class ImageGenerator : Object
    {
        protected OpenAIAPI api;
        protected Model model;
        protected ImageResult imageResult;
        /// <summary>
        /// Holds the polling step: 0 means idle, 1 means waiting on the async request, and 2 means
        /// a result is ready to write.
        /// </summary>
        protected int state;
        /// <summary>
        /// An empty string means no failure; otherwise it holds the exception text from Constructor
        /// or create.
        /// </summary>
        protected string error;

        public Model Model => model;

        public ImageResult ImageResult => imageResult;

        public int State => state;

        public string Error => error;

        public ImageGenerator(Sandbox sandbox, int id) : base(sandbox, id) { }

        public override string Inspect() => "ImageGenerator";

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

            model = Model.DALLE3;
        }

        /// <summary>
        /// Because this is async void, the caller cannot await it, and it reports back only through
        /// imageResult and error. Sizes 1, 2 and 3 map to square, wide and tall; any other value
        /// raises IllegalQuantity and returns with imageResult still null.
        /// </summary>
        private async void create(string prompt, Model model, int size, string quality)
        {
            // Cleared first so that a result from an earlier request is not taken for this one.
            imageResult = null;

            try
            {
                ImageSize imageSize;

                switch (size)
                {
                    case 1:
                        imageSize = ImageSize._1024;
                        break;

                    case 2:
                        imageSize = ImageSize._1792x1024;
                        break;

                    case 3:
                        imageSize = ImageSize._1024x1792;
                        break;

                    default:
                        RaiseError(ErrorCode.IllegalQuantity);
                        return;
                }

                // Requests a single image returned as base64 data instead of a URL, which is the
                // form case 2 decodes.
                var imageRequest = new ImageGenerationRequest
                {
                    Prompt = prompt,
                    NumOfImages = 1,
                    Model = model,
                    Size = imageSize,
                    Quality = quality,
                    ResponseFormat = ImageResponseFormat.B64_json
                };

                imageResult = await api.ImageGenerations.CreateImageAsync(imageRequest);
            }
            catch (Exception e)
            {
                error = e.ToString();
                RaiseError(ErrorCode.Denied);
            }
        }

        public bool CreateImageFile(string path, string prompt = "", Model model = null, int size = 1, string quality = "standard")
        {
            switch (state)
            {
                case 0: // initialize
                    {
                        // A null model falls back to the model set up by Constructor.
                        create(prompt, model ?? this.model, size, quality);
                        state = 1;
                        break;
                    }

                case 1: // wait for async to finish
                    {
                        // Returns false only on failure. While the request is pending, the call
                        // returns true with state left at 1.
                        if (error != "")
                        {
                            RaiseError(ErrorCode.Denied);
                            return false;
                        }

                        if (imageResult != null)
                        {
                            state = 2;
                        }
                        break;
                    }

                case 2: // convert to file
                    {
                        // A null Data is treated as a failure; otherwise the first image's base64
                        // text is decoded to bytes.
                        if (imageResult.Data == null)
                        {
                            RaiseError(ErrorCode.Denied);
                            return false;
                        }

                        byte[] imageBytes = Convert.FromBase64String(imageResult.Data[0].Base64Data);

                        File.WriteAllBytes(path, imageBytes);
                        // Back to 0 so that the next call starts a fresh request.
                        state = 0;
                        break;
                    }
            }

            return true;
        }

        protected override void shutdown()
        {
            base.shutdown();
            api = null;
            imageResult = null;
        }
    }
}
