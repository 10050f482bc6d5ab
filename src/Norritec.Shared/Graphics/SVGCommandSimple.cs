using System;
using System.Collections.Generic;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Reads SVG-like path data ("M x y L x1 y1 x2 y2 stroke ... Z") one command at a time.
    /// Each command letter takes all the numbers that follow it.
    /// </summary>
    public class SVGCommandSimple
    {
        private readonly string[] tokens;

        public char command;
        public List<float> arguments = new List<float>();

        public SVGCommandSimple(string pathData)
        {
            tokens = (pathData ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Steps through the commands; command and arguments hold the current one.
        /// </summary>
        public IEnumerable<string> GetCommands()
        {
            int i = 0;
            while (i < tokens.Length)
            {
                command = tokens[i][0];
                arguments = new List<float>();
                i++;
                float value;
                while (i < tokens.Length && float.TryParse(tokens[i], out value))
                {
                    arguments.Add(value);
                    i++;
                }
                yield return ToString();
            }
        }

        public override string ToString()
        {
            return command + " " + string.Join(" ", arguments);
        }
    }
}
