/*
 * Command-line demo of the separator. It loads the model named by the first argument, prints its
 * info and echoes each progress message to the console. It then separates the WAV in the second
 * argument into the folder in the third, also writing a vocals file, in the format given by the
 * optional fourth argument (mp3 by default). It returns 1 when there are too few arguments or the
 * separation fails, otherwise 0.
 */
using System;
using System.Threading.Tasks;
using VocalRemoverApp;

namespace VocalRemoverExample
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Uso: dotnet run --project example -- MODELLO CANZONE.wav CARTELLA_USCITA [mp3|wav]");
                return 1;
            }

            // The using block disposes the remover on the failure return as well as on success.
            using (var remover = new ONNXVocalRemover(args[0]))
            {
                Console.WriteLine(remover.GetModelInfo());
                remover.OnProgress += (sender, message) => Console.WriteLine(message);

                string format = args.Length > 3 ? args[3] : "mp3";
                // A failed separation shows up as Success false with a message in Error, so the
                // check below handles it rather than a catch.
                SeparationResult result = await remover.SeparateAsync(args[1], args[2], generateVocals: true, options: new SeparationOptions(), outputFormat: format);

                if (!result.Success)
                {
                    Console.WriteLine("Separazione fallita: " + result.Error);
                    return 1;
                }

                Console.WriteLine("Strumentale: " + result.InstrumentalFile);
                Console.WriteLine("Voce: " + result.VocalsFile);
                return 0;
            }
        }
    }
}
