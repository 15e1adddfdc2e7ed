/*
 * Named colour strings, all in lowercase #rrggbb form, plus two markers that are not colours:
 * SIN_COLOR, a plain text value, and IMAGEN, which is null.
 */
namespace VallaRix.Models
{
    static class ColorEnum
    {
        public const string AMARILLO = "#ffff00";
        public const string AMARILLO_CLARO = "#ffffe0";
        public const string AZUL = "#0000ff";
        public const string AZUL_CLARO = "#add8e6";
        public const string BLANCO = "#ffffff";
        public const string CAFE = "#a52a2a";
        public const string CAFE_CLARO = "#d2b48c";
        public const string CYAN = "#00ffff";
        public const string GRIS = "#808080";
        public const string GRIS_CLARO = "#d3d3d3";
        public const string MAGENTA = "#ff00ff";
        public const string MORADO = "#800080";
        public const string MORADO_CLARO = "#9370db";
        public const string NARANJA = "#ffa600";
        public const string NEGRO = "#000000";
        public const string ROJO = "#ff0000";
        public const string ROSA = "#ffc0cb";
        public const string ROSA_CLARO = "#ffb6c1";
        public const string VERDE = "#008000";
        public const string VERDE_CLARO = "#90ee90";
        public const string VIOLETA = "#ee82ee";
        /// <summary>
        /// Unlike the entries above, this is not a #rrggbb value, so it cannot be parsed as a hex
        /// colour.
        /// </summary>
        public const string SIN_COLOR = "SinColor";
        /// <summary>
        /// A null constant: comparing with == works, but calling a string method on it throws
        /// NullReferenceException.
        /// </summary>
        public const string IMAGEN = null;

    }
}
