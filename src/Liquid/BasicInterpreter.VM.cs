/*
 * Implements the virtual machine's handlers for tileset, tilemap, shader, sound, voice and sprite
 * statements, plus the variable, array and slot services that compiled code calls. Each handler
 * pops its arguments from vmStack and forwards them to basicView. Arguments come off the stack in
 * the reverse of the order they were pushed; numbers are read from Real and cast, and strings are
 * read from String. Variables and arrays live in global dictionaries (variables, arrays) or, while
 * inFunction is nonzero, in local ones. The lookup helpers return whether the local dictionary was
 * used, so callers can write the updated record back to the same place. The suffix character at
 * the end of a name decides its default value, its variable type and the cast applied when a value
 * is stored.
 */
using System;
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
	public partial class BasicInterpreter : AppletKit
	{
		#region Tileset Commands

		/// <summary>
		/// Pops the key string and asks basicView to start a new tileset under it; every command
		/// handler in this file returns false after its work.
		/// </summary>
		private bool cmdTilesetNewKey()
		{
			string key = vmStack.Pop().String;
			basicView.TilesetNew(key);
			return false;
		}

		/// <summary>
		/// The popped Real is truncated toward zero by the int cast, so 2.9 selects tileset 2.
		/// </summary>
		private bool cmdTilesetCopyTileset()
		{
			int tileset1 = (int)vmStack.Pop().Real;
			basicView.TilesetCopy(tileset1);
			return false;
		}

		/// <summary>
		/// Loading resolves the name through findMedia before passing the path on, whereas the save
		/// handlers build their paths with getFullPath.
		/// </summary>
		private bool cmdTilesetLoad()
		{
			string filename = vmStack.Pop().String;
			string path = findMedia(filename);
			basicView.TilesetLoad(path);
			return false;
		}

		private bool cmdTilesetSave()
		{
			string filename = vmStack.Pop().String;
			string path = getFullPath(filename);
			basicView.TilesetSave(path);
			return false;
		}

		private bool cmdTilesetMapChar()
		{
			// Arguments are pushed in source order, so they come off in reverse: the last
			// argument, tile, is popped first.
			int tile = (int)vmStack.Pop().Real;
			int count = (int)vmStack.Pop().Real;
			int c = ((int)vmStack.Pop().Real);
			basicView.TilesetMapChar(c, tile, count);
			return false;
		}

		/// <summary>
		/// The count is on top of the stack, so it is popped before the character string that was
		/// pushed ahead of it.
		/// </summary>
		private bool cmdTilesetMapChars()
		{
			int count = ((int)vmStack.Pop().Real);
			string characters = vmStack.Pop().String;
			basicView.TilesetMapChars(characters, count);
			return false;
		}

		private bool cmdTilesetMapAll()
		{
			basicView.TilesetMapCharAll();
			return false;
		}

		private bool cmdTilesetFree()
		{
			basicView.TilesetFree();
			return false;
		}

		#endregion

		#region Tilemap Commands

		private bool cmdTilemapSelect()
		{
			int layer = (int)vmStack.Pop().Real;
			basicView.TilemapSelect(layer);
			return false;
		}

		/// <summary>
		/// Pops the layer count first and the size second, then passes them to TilemapNew in source
		/// order (size, layers).
		/// </summary>
		private bool cmdTilemapNew()
		{
			int layers = (int)vmStack.Pop().Real;
			int size = (int)vmStack.Pop().Real;
			basicView.TilemapNew(size, layers);
			return false;
		}

		/// <summary>
		/// Three-argument form: width, height and layer count are pushed in that order and popped
		/// in reverse.
		/// </summary>
		private bool cmdTilemapNewExt()
		{
			int layerCount = (int)vmStack.Pop().Real;
			int height = (int)vmStack.Pop().Real;
			int width = (int)vmStack.Pop().Real;
			basicView.TilemapNew(width, height, layerCount);
			return false;
		}

		private bool cmdTilemapSetTileset()
		{
			int tileSetIndex = (int)vmStack.Pop().Real;
			basicView.TilemapSetTileset(tileSetIndex);
			return false;
		}

		private bool cmdTilemapCopyTilemap()
		{
			int sourceMap = (int)vmStack.Pop().Real;
			basicView.TilemapCopy(sourceMap);
			return false;
		}

		private bool cmdTilemapLoad()
		{
			string filename = vmStack.Pop().String;
			string path = findMedia(filename);
			basicView.TilemapLoad(path);
			return false;
		}

		/// <summary>
		/// The layer index sits above the file name on the stack, so it is popped first; the name
		/// then goes through findMedia as in cmdTilemapLoad.
		/// </summary>
		private bool cmdTilemapLoadExt()
		{
			int layer = (int)vmStack.Pop().Real;
			string filename = vmStack.Pop().String;
			string path = findMedia(filename);
			basicView.TilemapLoad(path, layer);
			return false;
		}

		private bool cmdTilemapSave()
		{
			string filename = vmStack.Pop().String;
			string path = getFullPath(filename);
			basicView.TilemapSave(path);
			return false;
		}

		private bool cmdTilemapFree()
		{
			basicView.TilemapFree();
			return false;
		}

		#endregion

		#region Shader Commands

		private bool cmdShaderSelect()
		{
			int shaderIndex = (int)vmStack.Pop().Real;
			basicView.ShaderSelect(shaderIndex);
			return false;
		}

		/// <summary>
		/// Shader files are resolved with findMedia like the other load handlers.
		/// </summary>
		private bool cmdShaderLoad()
		{
			string filename = vmStack.Pop().String;
			string path = findMedia(filename);
			basicView.ShaderLoad(path);
			return false;
		}

		private bool cmdShaderFree()
		{
			basicView.ShaderFree();
			return false;
		}

		#endregion

		#region Sound Commands

		private bool cmdSoundSelect()
		{
			int soundIndex = (int)vmStack.Pop().Real;
			basicView.SoundSelect(soundIndex);
			return false;
		}

		private bool cmdSoundLoad()
		{
			string filename = vmStack.Pop().String;
			string path = findMedia(filename);
			basicView.SoundLoad(path);
			return false;
		}

		private bool cmdSoundPlay()
		{
			basicView.SoundPlay();
			return false;
		}

		private bool cmdSoundPause()
		{
			basicView.SoundPause();
			return false;
		}

		private bool cmdSoundResume()
		{
			basicView.SoundResume();
			return false;
		}

		private bool cmdSoundStop()
		{
			basicView.SoundStop();
			return false;
		}

		/// <summary>
		/// The volume is truncated to an integer before it reaches basicView, so 50.9 becomes 50.
		/// </summary>
		private bool cmdSoundVolume()
		{
			int volume = (int)vmStack.Pop().Real;
			basicView.SoundVolume(volume);
			return false;
		}

		private bool cmdSoundFree()
		{
			basicView.SoundFree();
			return false;
		}

		#endregion

		#region Voice Commands

		/// <summary>
		/// VoiceSelect receives the popped string as is, with no findMedia or getFullPath
		/// resolution.
		/// </summary>
		private bool cmdVoiceSelect()
		{
			string filename = vmStack.Pop().String;
			basicView.VoiceSelect(filename);
			return false;
		}

		private bool cmdVoiceSay()
		{
			string text = vmStack.Pop().String;
			basicView.VoiceSay(text);
			return false;
		}

		private bool cmdVoiceSayAsync()
		{
			string text = vmStack.Pop().String;
			basicView.VoiceSayAsync(text);
			return false;
		}

		private bool cmdVoiceVolume()
		{
			int volume = (int)vmStack.Pop().Real;
			basicView.VoiceVolume(volume);
			return false;
		}

		#endregion

		#region Sprite Commands

		private bool cmdSpriteSelect()
		{
			int sprite = (int)vmStack.Pop().Real;
			basicView.SpriteSelect(sprite);
			return false;
		}

		/// <summary>
		/// Binds the selected sprite to a bitmap index; cmdSpriteBindTilemap below does the same
		/// for a tilemap index.
		/// </summary>
		private bool cmdSpriteBindBitmap()
		{
			int bitmap = (int)vmStack.Pop().Real;
			basicView.SpriteBindBitmap(bitmap);
			return false;
		}
		private bool cmdSpriteBindTilemap()
		{
			int tilemap = (int)vmStack.Pop().Real;
			basicView.SpriteBindTilemap(tilemap);
			return false;
		}

		private bool cmdSpriteSetShader()
		{
			int shader = (int)vmStack.Pop().Real;
			basicView.SpriteSetShader(shader);
			return false;
		}

		private bool cmdSpriteSetShaderOff()
		{
			basicView.SpriteSetShaderOff();
			return false;
		}

		/// <summary>
		/// The selection list is passed to basicView as one string; its format is interpreted
		/// there, not here.
		/// </summary>
		private bool cmdSpriteSelectSub()
		{
			string subList = vmStack.Pop().String;
			basicView.SpriteSelectSub(subList);
			return false;
		}

		private bool cmdSpriteSelectAll()
		{
			basicView.SpriteSelectAll();
			return false;
		}

		private bool cmdSpriteShow()
		{
			basicView.SpriteShow();
			return false;
		}

		private bool cmdSpriteHide()
		{
			basicView.SpriteHide();
			return false;
		}

		private bool cmdSpritePriority()
		{
			int priority = (int)vmStack.Pop().Real;
			basicView.SpritePriority(priority);
			return false;
		}

		private bool cmdSpriteTag()
		{
			string tag = vmStack.Pop().String;
			basicView.SpriteTag(tag);
			return false;
		}

		private bool cmdSpriteCenter()
		{
			basicView.SpriteCenter();
			return false;
		}

		private bool cmdSpriteStretch()
		{
			basicView.SpriteStretch();
			return false;
		}

		private bool cmdSpriteFill()
		{
			basicView.SpriteFill();
			return false;
		}

		private bool cmdSpriteFit()
		{
			basicView.SpriteFit();
			return false;
		}

		private bool cmdSpriteTile()
		{
			basicView.SpriteTile();
			return false;
		}

		/// <summary>
		/// The y value is on top of the stack, so it is popped before x; both are narrowed to
		/// float.
		/// </summary>
		private bool cmdSpriteAnchor()
		{
			float ay = (float)vmStack.Pop().Real;
			float ax = (float)vmStack.Pop().Real;
			basicView.SpriteAnchor(ax, ay);
			return false;
		}

		/// <summary>
		/// Width and height stay as Double, unlike the anchor values above.
		/// </summary>
		private bool cmdSpriteXYSize()
		{
			Double height = vmStack.Pop().Real;
			Double width = vmStack.Pop().Real;
			basicView.SpriteXYSize(width, height);
			return false;
		}

		private bool cmdSpriteXYStep()
		{
			Double ystep = vmStack.Pop().Real;
			Double xstep = vmStack.Pop().Real;
			basicView.SpriteXYStep(xstep, ystep);
			return false;
		}

		/// <summary>
		/// Pops mode, then speed, and calls SpriteMove with 0 and true as its last two arguments.
		/// </summary>
		private bool cmdSpriteMove()
		{
			int mode = (int)vmStack.Pop().Real;
			int speed = (int)vmStack.Pop().Real;
			basicView.SpriteMove(speed, mode, 0, true);
			return false;
		}

		/// <summary>
		/// Pops three values, with mode on top and frame deepest, and passes them to SpriteMove in
		/// the order frame, speed, mode.
		/// </summary>
		private bool cmdSpriteMoveTo()
		{
			int mode = (int)vmStack.Pop().Real;
			int speed = (int)vmStack.Pop().Real;
			int frame = (int)vmStack.Pop().Real;
			basicView.SpriteMove(frame, speed, mode, true);
			return false;
		}

		private bool cmdSpriteMoveRelative()
		{
			int mode = (int)vmStack.Pop().Real;
			int speed = (int)vmStack.Pop().Real;
			basicView.SpriteMoveRelative(speed, mode, 0, true);
			return false;
		}

		private bool cmdSpriteMoveRelativeTo()
		{
			int mode = (int)vmStack.Pop().Real;
			int speed = (int)vmStack.Pop().Real;
			int frame = (int)vmStack.Pop().Real;
			basicView.SpriteMoveRelative(frame, speed, mode, true);
			return false;
		}

		/// <summary>
		/// Scale and speed stay as doubles; the frame argument is fixed at 0 here, while
		/// cmdSpriteScaleTo pops it from the top of the stack.
		/// </summary>
		private bool cmdSpriteScale()
		{
			double speed = vmStack.Pop().Real;
			double scale = vmStack.Pop().Real;
			basicView.SpriteScale(scale, speed, 0, true);
			return false;
		}

		private bool cmdSpriteScaleTo()
		{
			int frame = (int)vmStack.Pop().Real;
			double speed = vmStack.Pop().Real;
			double scale = vmStack.Pop().Real;
			basicView.SpriteScale(scale, speed, frame, true);
			return false;
		}

		/// <summary>
		/// Only a speed is popped; the frame argument is passed as 0.
		/// </summary>
		private bool cmdSpriteRotate()
		{
			double speed = vmStack.Pop().Real;
			basicView.SpriteRotate(speed, 0, true);
			return false;
		}

		/// <summary>
		/// The frame is on top of the stack, above the angle.
		/// </summary>
		private bool cmdSpriteRotateTo()
		{
			int frame = (int)vmStack.Pop().Real;
			double angle = vmStack.Pop().Real;
			basicView.SpriteRotate(angle, frame, true);
			return false;
		}

		/// <summary>
		/// The colour is converted from the popped Real to uint; cmdSpriteTintTo also pops a frame
		/// from above it.
		/// </summary>
		private bool cmdSpriteTint()
		{
			uint color = (uint)vmStack.Pop().Real;
			basicView.SpriteTint(color, 0, true);
			return false;
		}

		private bool cmdSpriteTintTo()
		{
			int frame = (int)vmStack.Pop().Real;
			uint color = (uint)vmStack.Pop().Real;
			basicView.SpriteTint(color, frame, true);
			return false;
		}

		/// <summary>
		/// Any nonzero number enables mirroring, so 1, -1 and 0.5 all count as true and only 0
		/// disables it.
		/// </summary>
		private bool cmdSpriteMirror()
		{
			bool enable = (vmStack.Pop().Real != 0);
			basicView.SpriteMirror(enable);
			return false;
		}

		private bool cmdSpriteFlip()
		{
			bool enable = (vmStack.Pop().Real != 0);
			basicView.SpriteFlip(enable);
			return false;
		}

		private bool cmdSpriteBorder()
		{
			uint color = (uint)vmStack.Pop().Real;
			basicView.SpriteBorder(color);
			return false;
		}

		/// <summary>
		/// The radius is truncated to int before it is handed over.
		/// </summary>
		private bool cmdSpriteCollisionCircle()
		{
			int radius = (int)vmStack.Pop().Real;
			basicView.SpriteCollisionCircle(radius);
			return false;
		}

		private bool cmdSpriteCollisionCircleColor()
		{
			uint color = (uint)vmStack.Pop().Real;
			basicView.SpriteCollisionCircleColor(color);
			return false;
		}

		private bool cmdSpriteFree()
		{
			basicView.SpriteFree();
			return false;
		}

		#endregion

		/* CODE GENERATION */

		private char getSuffix(VariableType variableType)
		{
			// Maps each scalar type to the suffix character used in names. UserDefined and any
			// other value have no suffix and raise BadType, so callers must pass only scalar
			// types.
			switch (variableType)
			{
				case VariableType.Byte: return '?';
				case VariableType.Int: return '%';
				case VariableType.Long: return '&';
				case VariableType.Single: return '!';
				case VariableType.Double: return '#';
				case VariableType.String: return '$';
				default: throw new BasicException(BasicError.BadType);
			}
		}

		/// <summary>
		/// Only the last character is tested, so "A%B" has no suffix while "AB$" has one; an empty
		/// name throws IndexOutOfRangeException from the indexer.
		/// </summary>
		public bool hasSuffix(string name)
		{
			char ch = name[name.Length - 1];
			switch (ch)
			{
				case '?':
				case '%':
				case '&':
				case '!':
				case '#':
				case '$':
					return true;
			}
			return false;
		}
		
		/// <summary>
		/// Only a trailing '$' yields a String value type; every other name, suffixed or not, is
		/// Real.
		/// </summary>
		private ValueType getValueType(string name)
		{
			char ch = name[name.Length - 1];
			switch (ch)
			{
				case '$': return ValueType.String;
				default: return ValueType.Real;
			}
		}

		private ValueType getValueType(VariableType variableType)
		{
			switch (variableType)
			{
				case VariableType.String: return ValueType.String;
				default: return ValueType.Real;
			}
		}

		/// <summary>
		/// The default follows the same rule: "N$" starts as Value.Empty, and "N" or "N%" starts as
		/// Value.Zero.
		/// </summary>
		private Value getDefaultValue(string name)
		{
			char ch = name[name.Length - 1];
			switch (ch)
			{
				case '$': return Value.Empty;
				default: return Value.Zero;
			}
		}

		/// <summary>
		/// UserDefined falls into the Zero branch here, as do all numeric types.
		/// </summary>
		private Value getDefaultValue(VariableType variableType)
		{
			switch (variableType)
			{
				case VariableType.String: return Value.Empty;
				default: return Value.Zero;
			}
		}

		private Value castValue(string name, Value value)
		{
			char ch = name[name.Length - 1];
			// Numeric values are narrowed by their suffix. With '%', 3.7 becomes 3 and -2.5
			// becomes -2, because the integer casts truncate toward zero. '#' and unsuffixed names
			// fall through the switch and keep the full double.
			if (value.Type == ValueType.Real)
			{
				switch (ch)
				{
					case '?': value.Real = (byte)value.Real; break;
					case '%': value.Real = (Int32)value.Real; break;
					case '&': value.Real = (Int64)value.Real; break;
					// '!' rounds to single precision and stores the result back as a double, so
					// 0.1 becomes 0.100000001490116.
					case '!': value.Real = (float)value.Real; break;
					// A Real assigned to a '$' name is a type mismatch.
					case '$': throw new BasicException(BasicError.TypeMismatch);
				}
			}
			else
			{
				// A value that is not Real is accepted only by a '$' name.
				if (ch != '$')
					throw new BasicException(BasicError.TypeMismatch);
			}
			return value;
		}

		/// <summary>
		/// Applies the same narrowing as the name-based overload, keyed on the declared type.
		/// Double and UserDefined leave a Real untouched, and a value that is not Real is rejected
		/// unless the type is String.
		/// </summary>
		private Value castValue(VariableType variableType, Value value)
		{
			if (value.Type == ValueType.Real)
			{
				switch (variableType)
				{
					case VariableType.Byte: value.Real = (byte)value.Real; break;
					case VariableType.Int: value.Real = (Int32)value.Real; break;
					case VariableType.Long: value.Real = (Int64)value.Real; break;
					case VariableType.Single: value.Real = (float)value.Real; break;
					case VariableType.String: throw new BasicException(BasicError.TypeMismatch);
				}
			}
			else
			{
				if (variableType != VariableType.String)
					throw new BasicException(BasicError.TypeMismatch);
			}
			return value;
		}

		/// <summary>
		/// Every scalar numeric type counts as real; String and UserDefined do not.
		/// </summary>
		private bool isReal(VariableType variableType)
		{
			return variableType == VariableType.Byte
				|| variableType == VariableType.Int
				|| variableType == VariableType.Long
				|| variableType == VariableType.Single
				|| variableType == VariableType.Double;
		}

		private bool isString(VariableType variableType)
		{
			return variableType == VariableType.String;
		}

		/// <summary>
		/// Names without a recognised suffix default to Double, so "X" and "X#" get the same type.
		/// </summary>
		private VariableType getVariableType(string name)
		{
			char ch = name[name.Length - 1];
			switch (ch)
			{
				case '?': return VariableType.Byte;
				case '%': return VariableType.Int;
				case '&': return VariableType.Long;
				case '!': return VariableType.Single;
				case '#': return VariableType.Double;
				case '$': return VariableType.String;
				default: return VariableType.Double;
			}
		}

		/// <summary>
		/// Only the six type keyword tokens are accepted; any other token is reported as a syntax
		/// error.
		/// </summary>
		private VariableType getVariableType(Token token)
		{
			switch (token)
			{
				case Token.Byte: return VariableType.Byte;
				case Token.Int: return VariableType.Int;
				case Token.Long: return VariableType.Long;
				case Token.Single: return VariableType.Single;
				case Token.Double: return VariableType.Double;
				case Token.String: return VariableType.String;
				default: throw new BasicException(BasicError.SyntaxError);
			}
		}

		/*
		 * LOW-LEVEL LANGUAGE SERVICES
		 */

		private void vmPrint(string text)
		{
			// The current colours are saved and reset so the trace text prints in the defaults
			// with a fixed highlight. They are then restored, so the program's own colour settings
			// are left as they were.
			saveColors();
			resetColors();
			basicView.TextHighlight(0xFF000000u);
			basicView.TextPrint(text, false);
			restoreColors();
		}
		
		/// <summary>
		/// Derives the type from the name's suffix, so an unsuffixed name that gets auto-created
		/// becomes a Double.
		/// </summary>
		private bool varLookup(string name, out Variable variable, bool strict = false)
		{
			VariableType variableType = getVariableType(name);

			return varLookup(name, variableType, out variable, strict);
		}

		/// <summary>
		/// Returns true only when the variable is in, or was just added to, localVariables; callers
		/// use this to decide which dictionary receives the updated record.
		/// </summary>
		private bool varLookup(string name, VariableType variableType, out Variable variable, bool strict = false)
		{
			bool local = inFunction != 0;
			if (local)
			{
				// Inside a function, locals take precedence over shared names.
				if (localVariables.TryGetValue(name, out variable))
				{
					return true;
				}
				// A shared name resolves to the global record but reports false, so writes go back
				// to variables rather than creating a local copy.
				if (sharedVariables.Contains(name))
				{
					variable = variables[name];
					return false;
				}
			}
			else if (variables.TryGetValue(name, out variable))
			{
				return false;
			}
			// Inside a function, a global that is neither local nor shared is not checked above
			// and falls through to here, so without declareAll it is auto-created as a new local.
			// With declareAll or a strict lookup, any unknown name is an error instead.
			if (declareAll || strict)
			{
				throw new BasicException(BasicError.UndeclaredVariable);
			}
			else
			{
				// Create a typed empty variable, and continue
				Value defaultValue = getDefaultValue(variableType);
				// Auto-created variables are marked IsDimensioned, so a later vmDimAs of the same
				// name raises DuplicateIdentifier.
				variable = new Variable
				{
					IsDimensioned = true,
					IsTracked = false,
					IsUpdated = false,
					VariableType = variableType,
					UserDefinedType = "",
					Value = defaultValue,
					Fields = null
				};
				if (local)
				{
					localVariables.Add(name, variable);
				}
				else
				{
					variables.Add(name, variable);
				}
			}
			// At this point local is true exactly when the new variable went into localVariables.
			return local;
		}

		/// <summary>
		/// Resolves a type name; an unknown name raises BadType.
		/// </summary>
		private string vmGetFields(string userDefinedType)
		{
			if (!types.TryGetValue(userDefinedType, out TypeInfo typeInfo))
			{
				throw new BasicException(BasicError.BadType);
			}
			return vmGetFields(typeInfo);
		}

		/// <summary>
		/// Builds a signature with one suffix character per scalar field, expanding nested
		/// user-defined fields recursively in declaration order. For example, fields Int, String
		/// and a nested type of two Doubles give "%$##".
		/// </summary>
		private string vmGetFields(TypeInfo typeInfo)
		{
			string fields = "";
			for (int i = 0; i < typeInfo.FieldInfos.Count; i++)
			{
				FieldInfo fieldInfo = typeInfo.FieldInfos[i];
				VariableType fieldType = fieldInfo.VariableType;
				if (fieldType != VariableType.UserDefined)
				{
					char suffix = getSuffix(fieldType);
					fields += suffix;
				}
				else
				{
					string fieldTypeName = fieldInfo.UserDefinedType;
					string innerFields = vmGetFields(fieldTypeName);
					fields += innerFields;
				}
			}
			return fields;
		}

		private List<Value> vmInitFields(string userDefinedType)
		{
			if (!types.TryGetValue(userDefinedType, out TypeInfo typeInfo))
			{
				throw new BasicException(BasicError.BadType);
			}
			return vmInitFields(typeInfo);
		}
		/// <summary>
		/// Produces one default Value per scalar field, in the same flattened order as vmGetFields,
		/// so the list length equals the length of that signature; for the example above it holds
		/// Zero, Empty, Zero, Zero.
		/// </summary>
		private List<Value> vmInitFields(TypeInfo typeInfo)
		{
			List<Value> fields = new();
			for (int i = 0; i < typeInfo.FieldInfos.Count; i++)
			{
				FieldInfo fieldInfo = typeInfo.FieldInfos[i];
				VariableType fieldType = fieldInfo.VariableType;
				if (fieldType != VariableType.UserDefined)
				{
					Value field = getDefaultValue(fieldType);
					fields.Add(field);
				}
				else
				{
					string fieldTypeName = fieldInfo.UserDefinedType;
					List<Value> innerFields = vmInitFields(fieldTypeName);
					fields.AddRange(innerFields);
				}
			}
			return fields;
		}
		
		/// <summary>
		/// Mirrors varLookup for arrays: the result is true only for an entry in localArrays, and
		/// shared names resolve to the global array and return false. Outside compilation, an array
		/// that was declared but never dimensioned raises ArrayNotDimensioned.
		/// </summary>
		private bool arrLookup(string name, out Array array, bool strict = false)
		{
			bool local = inFunction != 0;
			if (local)
			{
				if (localArrays.TryGetValue(name, out array))
				{
					if (!isCompiling && !array.IsDimensioned)
					{
						throw new BasicException(BasicError.ArrayNotDimensioned);
					}
					return true;
				}
				if (sharedArrays.Contains(name))
				{
					array = arrays[name];
					if (!isCompiling && !array.IsDimensioned)
					{
						throw new BasicException(BasicError.ArrayNotDimensioned);
					}
					return false;
				}
			}
			else if (arrays.TryGetValue(name, out array))
			{
				if (!isCompiling && !array.IsDimensioned)
				{
					throw new BasicException(BasicError.ArrayNotDimensioned);
				}
				return false;
			}
			// declareArrays alone is enough to forbid auto-creating arrays, in addition to
			// declareAll or strict.
			if ((declareAll || declareArrays) || strict)
			{
				throw new BasicException(BasicError.UndeclaredArray);
			}
			else
			{
				// Dimension with default capacity and continue
				VariableType variableType = getVariableType(name);
				// vmDimArrayAs creates a one-dimension array whose bound is LINEFEED + 0. Its
				// result selects the dictionary read back below, with true meaning localArrays.
				bool exists = vmDimArrayAs(name, variableType, new int[] { LINEFEED + 0 });   // Auto-create or expand array
				if (exists)
				{
					array = localArrays[name];
					return exists;
				}
				else
				{
					array = arrays[name];
					return exists;
				}
			}
		}

		/// <summary>
		/// The arity is on top of the stack with the extents below it in source order, so filling
		/// from the last index restores that order. For DIM A(10, 5) the stack holds 10, 5, 2 and
		/// this yields {10, 5}. More than eight dimensions raise OutOfMemory.
		/// </summary>
		private int[] vmPopDimensions()
		{
			int arity = (int)vmStack.Pop().Real;
			if (arity > 8)
			{
				throw new BasicException(BasicError.OutOfMemory);
			}
			int[] dimensions = new int[arity];
			while (arity > 0)
			{
				arity--;
				dimensions[arity] = (int)vmStack.Pop().Real;
			}
			return dimensions;
		}

		/// <summary>
		/// Each dimension is an inclusive upper bound, so its extent is dimension + 1; {10, 5}
		/// gives 11 * 6 = 66 elements. A null or empty list raises BadSubscript, a single bound
		/// outside 0..MAX_ARRAY_SIZE raises IllegalQuantity, and a total above MAX_ARRAY_SIZE
		/// raises OutOfMemory.
		/// </summary>
		private int vmCalcCapacity(int[] dimensions)
		{
			if (dimensions == null || dimensions.Length == 0)
			{
				throw new BasicException(BasicError.BadSubscript);
			}
			int length = 1;
			for (int i = 0; i < dimensions.Length; i++)
			{
				int dimension = dimensions[i];
				if (dimension < 0 || dimension > MAX_ARRAY_SIZE)
				{
					throw new BasicException(BasicError.IllegalQuantity);
				}
				length *= (dimension + 1);
			}
			if (length > MAX_ARRAY_SIZE)
			{
				throw new BasicException(BasicError.OutOfMemory);
			}
			return length;
		}

		/// <summary>
		/// Uses the same stack layout and eight-entry limit as vmPopDimensions, but the values are
		/// element subscripts.
		/// </summary>
		private int[] vmPopSubscripts()
		{
			int arity = (int)vmStack.Pop().Real;
			if (arity > 8)
			{
				throw new BasicException(BasicError.OutOfMemory);
			}
			int[] subscripts = new int[arity];
			while (arity > 0)
			{
				arity--;
				subscripts[arity] = (int)vmStack.Pop().Real;
			}
			return subscripts;
		}

		/// <summary>
		/// Get the index of an array element using subscripts
		/// </summary>
		/// <param name="array">The array whose length we must match</param>
		/// <param name="subscripts"></param>
		/// <returns>The element index</returns>
		private int vmCalcIndex(Array array, int[] subscripts)
		{
			// The subscript count must equal the array's dimension count exactly.
			int arity = subscripts.Length;
			if (arity != array.Dimensions.Length)
			{
				throw new BasicException(BasicError.BadSubscript);
			}
			// Validate subscript ranges
			while (arity > 0)
			{
				arity--;
				int subscript = subscripts[arity];
				// Each subscript may range from 0 up to and including its declared bound, so A(10)
				// is valid for DIM A(10).
				if (subscript < 0 || subscript > array.Dimensions[arity])
				{
					throw new BasicException(BasicError.BadSubscript);
				}
			}
			// Calculate the scalar index from the subscripts
			arity = subscripts[0];
			int stride = 1;
			for (int i = 1; i < subscripts.Length; i++)
			{
				int factor = subscripts[i];
				// Only the first subscript is used unscaled. Each later subscript is multiplied by
				// the product of the extents of all dimensions before it, so the first subscript
				// varies fastest.
				// Example for DIM A(10, 5): A(3, 2) maps to 3 + 2 * 11 = 25.
				stride *= (array.Dimensions[i - 1] + 1);
				arity += factor * stride; // Use row-major order
			}
			return arity;
		}

		/// <summary>
		/// Slots are keyed by name; a missing slot is created with the default implied by the
		/// name's suffix before its value is pushed.
		/// </summary>
		private void vmPushSlot(string name)
		{
			Value slot;
			if (!slots.TryGetValue(name, out slot)) // Auto-create
			{
				slot = getDefaultValue(name);
				slots[name] = slot;
			}
			vmStack.Push(slot);
		}

		/// <summary>
		/// The value is narrowed by the name's suffix before it is stored, so a Real stored under a
		/// '$' name raises TypeMismatch.
		/// </summary>
		private void vmPopSlot(string name, Value value)
		{
			value = castValue(name, value);
			slots[name] = value;
		}

		/// <summary>
		/// After removal, a later vmPushSlot of the same name recreates the slot with its default.
		/// </summary>
		private void vmFreeSlot(string name)
		{
			slots.Remove(name);
		}

		/// <summary>
		/// An unknown reserved name raises KeyNotFound. Otherwise its delegate is called on each
		/// push, so the pushed value is computed at the moment of the push.
		/// </summary>
		private void vmPushReservedVar(string name)
		{
			if (!reservedVariables.TryGetValue(name, out VariableDelegate variableDelegate))
			{
				throw new BasicException(BasicError.KeyNotFound);
			}
			Value value = reservedVariables[name].Invoke();
			vmStack.Push(value);
		}
		
		/// <summary>
		/// Reading an unknown name may auto-create it through varLookup, so this pushes Zero or
		/// Empty instead of failing unless declarations are enforced.
		/// </summary>
		private void vmPushVar(string name)
		{
			varLookup(name, out Variable variable);
			Value value = variable.Value;
			vmStack.Push(value);
		}

		/// <summary>
		/// Pushes the Variable record found for the name onto variableStack; vmPopVarRef later
		/// stores the popped record under a name.
		/// </summary>
		private void vmPushVarRef(string name)
		{
			varLookup(name, out Variable variable);
			variableStack.Push(variable);
		}
		
		/// <summary>
		/// Uses strict lookup, so an undeclared array raises UndeclaredArray instead of being
		/// auto-created.
		/// </summary>
		private void vmPushArrayRef(string name)
		{
			arrLookup(name, out Array array, true);
			arrayStack.Push(array);
		}
		
		/// <summary>
		/// Always writes into localVariables, even when varLookup resolved a shared global, after
		/// casting the value to the variable's declared type.
		/// </summary>
		private void vmPopLocalVar(string name, Value value)
		{
			varLookup(name, out Variable variable);
			value = castValue(variable.VariableType, value);
			variable.IsUpdated = true;
			variable.Value = value;
			localVariables[name] = variable;
			// A tracked variable prints each assignment as [name=value] through vmPrint.
			if (variable.IsTracked)
				vmPrint($"[{name}={value}]");
		}

		/// <summary>
		/// Takes no value from the caller. The variable's own current value, from an existing entry
		/// or an auto-created default of variableType, is re-cast and stored back as a local.
		/// </summary>
		private void vmPopLocalVar(string name, VariableType variableType)
		{
			varLookup(name, variableType, out Variable variable);
			Value value = variable.Value;
			value = castValue(variable.VariableType, value);
			variable.IsUpdated = true;
			variable.Value = value;
			localVariables[name] = variable;
			if (variable.IsTracked)
				vmPrint($"[{name}={value}]");
		}

		private void vmPopVar(string name, Value value)
		{
			bool local = varLookup(name, out Variable variable);
			// Value is cast according to the variable type
			value = castValue(variable.VariableType, value);
			// Update the variable and copy back to the dictionary
			variable.IsUpdated = true;
			variable.Value = value;
			// Writing back through the flag returned by varLookup sends shared names to variables
			// and true locals to localVariables.
			if (local)
			{
				localVariables[name] = variable;
			}
			else
			{
				variables[name] = variable;
			}
			if (variable.IsTracked)
				vmPrint($"[{name}={value}]");
		}

		/// <summary>
		/// Stores the record on top of variableStack under name: in localVariables inside a
		/// function, and in variables otherwise. A matching vmPushVarRef must run first.
		/// </summary>
		private void vmPopVarRef(string name)
		{
			Variable variable = variableStack.Pop();
			if (inFunction != 0)
			{
				localVariables[name] = variable;
			}
			else
			{
				variables[name] = variable;
			}
		}

		/// <summary>
		/// Array counterpart of vmPopVarRef, popping from arrayStack.
		/// </summary>
		private void vmPopArrayRef(string name)
		{
			Array array = arrayStack.Pop();
			if (inFunction != 0)
			{
				localArrays[name] = array;
			}
			else
			{
				arrays[name] = array;
			}
		}
		
		/// <summary>
		/// The checks run in a fixed order. A name reported by isIdentifierInUse, a name with no
		/// global variable, and a name already local, shared or global each raise an error before
		/// the name is added to sharedVariables.
		/// </summary>
		private void vmShareVar(string name)
		{
			if (isIdentifierInUse(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			if (!variables.ContainsKey(name))
			{
				throw new BasicException(BasicError.UndeclaredVariable);
			}
			if (localVariables.ContainsKey(name) ||
				sharedVariables.Contains(name) ||
				globalVariables.Contains(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			sharedVariables.Add(name);
		}
		
		/// <summary>
		/// Applies the same checks as vmShareVar to arrays and sharedArrays.
		/// </summary>
		private void vmShareArray(string name)
		{
			if (isIdentifierInUse(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			if (!arrays.ContainsKey(name))
			{
				throw new BasicException(BasicError.UndeclaredArray);
			}
			if (localArrays.ContainsKey(name) ||
				sharedArrays.Contains(name) ||
				globalArrays.Contains(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			sharedArrays.Add(name);
		}

		/// <summary>
		/// Requires an existing global variable that is not already marked global; unlike
		/// vmShareVar it does not consult localVariables or sharedVariables.
		/// </summary>
		private void vmGlobalVar(string name)
		{
			if (isIdentifierInUse(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			if (!variables.ContainsKey(name))
			{
				throw new BasicException(BasicError.UndeclaredVariable);
			}
			if (globalVariables.Contains(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			globalVariables.Add(name);
		}

		private void vmGlobalArray(string name)
		{
			if (isIdentifierInUse(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			if (!arrays.ContainsKey(name))
			{
				throw new BasicException(BasicError.UndeclaredArray);
			}
			if (globalArrays.Contains(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			globalArrays.Add(name);
		}

		/// <summary>
		/// Adds d to the Real value and re-casts it to the declared type, so incrementing an Int
		/// holding 5 by 0.5 stores 5 again. The result is written back to the dictionary varLookup
		/// reported.
		/// </summary>
		private void vmIncrVariable(string name, double d)
		{
			bool local = varLookup(name, out Variable variable);
			double value = variable.Value.Real + d;
			Value castedValue = castValue(variable.VariableType, new Value(value));
			variable.IsUpdated = true;
			variable.Value = castedValue;
			if (local)
			{
				localVariables[name] = variable;
			}
			else
			{
				variables[name] = variable;
			}
			if (variable.IsTracked)
				vmPrint($"[{name}={castedValue}]");
		}

		/// <summary>
		/// Mirror of vmIncrVariable using subtraction; for an Int holding 5, subtracting 0.5 gives
		/// 4.5, which truncates to 4.
		/// </summary>
		private void vmDecrVariable(string name, double d)
		{
			bool local = varLookup(name, out Variable variable);
			double value = variable.Value.Real - d;
			Value castedValue = castValue(variable.VariableType, new Value(value));
			variable.IsUpdated = true;
			variable.Value = castedValue;
			if (local)
			{
				localVariables[name] = variable;
			}
			else
			{
				variables[name] = variable;
			}
			if (variable.IsTracked)
				vmPrint($"[{name}={castedValue}]");
		}

		/// <summary>
		/// Adds an undimensioned entry with an empty Value in the current scope and returns whether
		/// that scope is local; a name already present in that scope raises DuplicateIdentifier.
		/// </summary>
		private bool vmDeclare(string name, VariableType variableType)
		{
			bool local = inFunction != 0;
			if (local)
			{
				if (localVariables.ContainsKey(name))
				{
					throw new BasicException(BasicError.DuplicateIdentifier);
				}
			}
			else if (variables.ContainsKey(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			Variable variable = new Variable
			{
				IsDimensioned = false, // Mark as undimensioned with declare
				IsTracked = false,
				IsUpdated = false,
				VariableType = variableType,
				UserDefinedType = null,
				Value = new Value(),
				Fields = null
			};
			if (local)
			{
				localVariables.Add(name, variable);
				return local;
			}
			else
			{
				variables.Add(name, variable);
				return local;
			}
		}

		/// <summary>
		/// Also requires userDefinedType to be registered in types; Fields stays null until
		/// vmDimAsUDT fills it.
		/// </summary>
		private bool vmDeclareUDT(string name, string userDefinedType)
		{
			bool local = inFunction != 0;
			if (local)
			{
				if (localVariables.ContainsKey(name))
				{
					throw new BasicException(BasicError.DuplicateIdentifier);
				}
			}
			else if (variables.ContainsKey(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			if (!types.ContainsKey(userDefinedType))
			{
				throw new BasicException(BasicError.BadType);
			}
			Variable variable = new Variable
			{
				IsDimensioned = false, // Mark as undimensioned with declare
				IsTracked = false,
				IsUpdated = false,
				VariableType = VariableType.UserDefined,
				UserDefinedType = userDefinedType,
				Value = new Value(),
				Fields = null
			};
			if (local)
			{
				localVariables.Add(name, variable);
				return local;
			}
			else
			{
				variables.Add(name, variable);
				return local;
			}
		}

		/// <summary>
		/// A name may be dimensioned after vmDeclare, which left IsDimensioned false, but not
		/// twice. In both cases the record is replaced by a fresh one holding the type's default.
		/// </summary>
		private bool vmDimAs(string name, VariableType variableType)
		{
			bool local = inFunction != 0;
			Variable variable;
			if (local)
			{
				if (localVariables.TryGetValue(name, out variable))
				{
					if (variable.IsDimensioned)
					{
						throw new BasicException(BasicError.DuplicateIdentifier);
					}
				}
			}
			else if (variables.TryGetValue(name, out variable))
			{
				if (variable.IsDimensioned)
				{
					throw new BasicException(BasicError.DuplicateIdentifier);
				}
			}
			Value defaultValue = getDefaultValue(variableType);
			variable = new Variable
			{
				IsDimensioned = true, // Mark as redimensioned with dim
				IsTracked = false,
				IsUpdated = false,
				VariableType = variableType,
				UserDefinedType = "",
				Value = defaultValue,
				Fields = null
			};
			if (local)
			{
				localVariables[name] = variable;
				return local;
			}
			else
			{
				variables[name] = variable;
				return local;
			}
		}

		/// <summary>
		/// Builds the flattened field values with vmInitFields, which raises BadType for an unknown
		/// type, before replacing the record.
		/// </summary>
		private bool vmDimAsUDT(string name, string userDefinedType)
		{
			bool local = inFunction != 0;
			Variable variable;
			if (local)
			{
				if (localVariables.TryGetValue(name, out variable))
				{
					if (variable.IsDimensioned)
					{
						throw new BasicException(BasicError.DuplicateIdentifier);
					}
				}
			}
			else if (variables.TryGetValue(name, out variable))
			{
				if (variable.IsDimensioned)
				{
					throw new BasicException(BasicError.DuplicateIdentifier);
				}
			}
			Value[] fields = vmInitFields(userDefinedType).ToArray();
			variable = new Variable
			{
				IsDimensioned = true, // Mark as redimensioned with dim
				IsTracked = false,
				IsUpdated = false,
				VariableType = VariableType.UserDefined,
				UserDefinedType = userDefinedType,
				Value = new Value(),
				Fields = fields
			};
			if (local)
			{
				localVariables[name] = variable;
				return local;
			}
			else
			{
				variables[name] = variable;
				return local;
			}
		}

		/// <summary>
		/// Always targets localArrays regardless of inFunction, and always returns true.
		/// </summary>
		private bool vmDeclareLocalArray(string name, VariableType variableType)
		{
			if (localArrays.ContainsKey(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			Array array = new Array
			{
				IsDimensioned = false, // Mark as undimensioned with declare
				IsVector = false,
				IsMatrix = false,
				IsMatrixSquared = false,
				Dimensions = null,
				VariableType = variableType,
				UserDefinedType = "",
				Items = null
			};
			localArrays.Add(name, array);
			return true;
		}

		/// <summary>
		/// Works like vmDeclareLocalArray, but the element type is a registered user-defined type;
		/// an unknown one raises BadType.
		/// </summary>
		private bool vmDeclareLocalArrayUDT(string name, string userDefinedType)
		{
			if (localArrays.ContainsKey(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			if (!types.ContainsKey(userDefinedType))
			{
				throw new BasicException(BasicError.BadType);
			}
			Array array = new Array
			{
				IsDimensioned = false, // Mark as undimensioned with declare
				IsVector = false,
				IsMatrix = false,
				IsMatrixSquared = false,
				Dimensions = null,
				VariableType = VariableType.UserDefined,
				UserDefinedType = userDefinedType,
				Items = null
			};
			localArrays.Add(name, array);
			return true;
		}

		/// <summary>
		/// Scope follows inFunction as in vmDeclare; the array has no dimensions or items until it
		/// is dimensioned.
		/// </summary>
		private bool vmDeclareArray(string name, VariableType variableType)
		{
			bool local = inFunction != 0;
			if (local)
			{
				if (localArrays.ContainsKey(name))
				{
					throw new BasicException(BasicError.DuplicateIdentifier);
				}
			}
			else if (arrays.ContainsKey(name))
			{
				throw new BasicException(BasicError.DuplicateIdentifier);
			}
			Array array = new Array
			{
				IsDimensioned = false, // Mark as undimensioned with declare
				IsVector = false,
				IsMatrix = false,
				IsMatrixSquared = false,
				Dimensions = null,
				VariableType = variableType,
				UserDefinedType = "",
				Items = null
			};
			if (local)
			{
				localArrays.Add(name, array);
				return local;
			}
			else
			{
				arrays.Add(name, array);
				return local;
			}
		}
	}
}
