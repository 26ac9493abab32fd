using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;

namespace Armada
{
    /// <summary>
    /// Provides convenient methods for manipulating effect parameters from the collection.
    /// </summary>
    public static class EffectParameterCollectionExtensions
    {
        /// <summary>
        /// Gets the effect parameter with given name; The name of the effect parameter based on the index.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <returns>Returns the effect parameter if found; null otherwise.</returns>
        private static EffectParameter GetParameter( this Effect effect, string name )
        {
            EffectParameterCollection collection = effect.Parameters;
            // Looking up an unknown name returns null, so the SetParameter methods can report
            // absence instead of throwing.
            EffectParameter param = collection[ name ];
            if ( param != null )
            {
                return param;
            }
            return null;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, bool value )
        {
            // The return value tells callers whether the effect has this name. Callers that share
            // code between effects can set a parameter that only some of them declare.
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            // A false result means only that the name is absent. A parameter found under the name
            // but of a different type is not handled here.
            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, Texture2D value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
            {
                // Of all the overloads, only the texture setter logs the missing name, naming both
                // the effect and the parameter.
                System.Console.WriteLine( "Warning: Effect '{0}' does not contain parameter '{1}'.", effect.Name, name );
                return false; // Parameter was not there.
            }

            // The texture is passed through as given, including null.
            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, float value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            // Same contract as the bool setter: the effect is left untouched when the name is
            // absent.
            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, Vector2 value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, Vector3 value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, Vector4 value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, Matrix value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            // The matrix goes to SetValue without any change here.
            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, float[] value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            // The whole array is handed over in one call and its length is not checked here.
            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, Vector3[] value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, Vector2[] value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, int value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            param.SetValue( value );
            return true;
        }

        /// <summary>
        /// Sets the parameter value. Note: this is an extension method.
        /// </summary>
        /// <param name="effect">The effect containing the effect parameter.</param>
        /// <param name="name">The name of the effect parameter.</param>
        /// <param name="value">The value contained in the effect parameter.</param>
        /// <returns>Returns true if the effect parameter is found; false otherwise.</returns>
        public static bool SetParameter( this Effect effect, string name, Matrix[] value )
        {
            EffectParameter param = GetParameter( effect, name );
            if ( param == null )
                return false; // Parameter was not there.

            // As with the other array setters, the array is passed on unchanged.
            param.SetValue( value );
            return true;
        }
    }
}
