using BrivoZo.DSL;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Text;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        /*******************************************************************/
        //
        // cmdArrayReverseSlice
        //
        /// <summary>
        /// This opcode will reverse elements in an Array that is within the 
        /// given range.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdArrayReverseSlice()
        {
            // Pop the index parameters for the range
            int second = (int)vmStack.Pop().Real;
            // Arguments come off the stack in reverse push order: the upper index is popped before
            // the lower one, and the name last.
            int first = (int)vmStack.Pop().Real;

            // Pop the name of the vector array
            string name = vmStack.Pop().String;

            // Lookup array by name
            arrLookup(name, out Array array, true);
            // Slices only make sense on one-dimensional arrays, so matrices are rejected here.
            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            Variable[] items = array.Items;
            // Both bounds are inclusive subscripts, and reverseArray checks them.
            reverseArray(items, first, second);

            return false;
        }


        /*******************************************************************/
        //
        // reverseArray
        //
        /// <summary>
        /// reverses an array
        /// </summary>
        /// <param name="items">The array to reverse</param>
        /// <param name="first">The start of the reversing</param>
        /// <param name="last">The end of the reversing</param>
        /*******************************************************************/
        private void reverseArray(Variable[] items, int first, int last)
        {
            // Make sure both indicies are within the array bounds
            if (first <0  || first >= items.Length || last < 0 || last >= items.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            // An inverted range is an error rather than a no-op. first == last is allowed and
            // leaves the array unchanged.
            if (first > last)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            // Reverse the items[] array from first to last
            int i = last;
            // The loop stops at the midpoint. For example, first=2, last=6 swaps (2,6), (3,5) and
            // (4,4), and first=2, last=5 swaps (2,5) and (3,4). Going past the midpoint would swap
            // the pairs back.
            for (int j = first; j <= (last + first) / 2; j++)
            {
                // i mirrors j around the middle of the range, so i = last - (j - first).
                Util.Swap(ref items[j], ref items[i]);
                i--;
            }
        }


        /*******************************************************************/
        //
        // cmdArrayShuffle
        //
        /// <summary>
        /// This opcode will shuffle all the elemetns in an Array
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdArrayShuffle()
        {
            // Pop the name of vector
            string name = vmStack.Pop().String;

            // Lookup Array object by name
            arrLookup(name, out Array array, true);
            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            // Shuffle the whole Array
            Variable[] items = array.Items;
            // The whole array is shuffled as the inclusive range 0..Length-1. An empty array gives
            // last = -1 and fails the bounds check with BadSubscript.
            shuffleArray(items, 0, items.Length - 1);
            return false;
        }


        /*******************************************************************/
        //
        // cmdArrayShuffleSlice
        //
        /// <summary>
        /// This opcode will shuffle all the elements in an Array that 
        /// fit within the given range.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdArrayShuffleSlice()
        {
            // Pop the range indexes
            int second = (int)vmStack.Pop().Real;
            // Same pop order as the reverse slice: the upper index comes first.
            int first = (int)vmStack.Pop().Real;

            // Pop the name of the vector Array
            string name = vmStack.Pop().String;

            // Lookup Array object by name
            arrLookup(name, out Array array, true);
            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            // Shuffle all the elements of the Array within the range
            Variable[] items = array.Items;
            shuffleArray(items, first, second);
            return false;
        }

        /*******************************************************************/
        //
        // shuffleArray
        //
        /// <summary>
        /// This function will shuffle all the elements in an Array within 
        /// the range given
        /// </summary>
        /// <param name="items">The Array object to shuffle</param>
        /// <param name="first">The First index of the range</param>
        /// <param name="last">The Second index of the range</param>
        /*******************************************************************/
        private void shuffleArray(Variable[] items, int first, int last)
        {



            // Make sure both indicies are within the array bounds
            if (first < 0 || first >= items.Length || last < 0 || last >= items.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            // first == last is accepted, and the loop below then does nothing.
            if (first > last)
            {
                throw new BasicException(BasicError.BadSubscript);
            }
            // This is the Fisher-Yates Shuffle Algorithm
            // https://en.wikipedia.org/wiki/Fisher%E2%80%93Yates_shuffle
            for (int i = last; i >= (first + 1); i--)
            {
                // Pick a random element j to swap element i with (first <= j <= i)
                int random = Program.Random.Next(0, i - first + 1);
                // Adding first keeps the chosen element inside the slice, so items outside [first,
                // last] are never moved.
                int j = first + random;
                // Skipping the self-swap only saves work; the result would be the same.
                if (j != i) 
                {
                    Util.Swap(ref items[i], ref items[j]);
                }
               
            }
            
        }


        /*******************************************************************/
        //
        // cmdArraySort
        //
        /// <summary>
        /// This opcode will sort the elements in a Array.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdArraySort()
        {
            // Pop the offset
            int offset = (int)vmStack.Pop().Real;

            // Pop the name of the Array 
            string name = vmStack.Pop().String;
            // ignoreCase was pushed first, so it is popped after the name. It only affects string
            // arrays.
            bool ignoreCase = vmStack.Pop().Real != 0;
            
            // Lookup the Array object
            arrLookup(name, out Array array, true);
            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            // Sort the given range of the vector array items
            Variable[] items = array.Items;

            // Sorts the whole array. An empty array fails the bounds check in sortArray with
            // BadSubscript.
            sortArray(items, offset, 0, items.Length - 1, ignoreCase);
            return false;
        }


        /*******************************************************************/
        //
        // cmdArraySortSlice
        //
        /// <summary>
        /// This opcode will sort the elements in a Array within a range 
        /// given.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdArraySortSlice()
        {
            // Pop the range indexes
            int last = (int)vmStack.Pop().Real;
            // Pop order is last, first, offset, name, ignoreCase, the reverse of the order they
            // were pushed.
            int first = (int)vmStack.Pop().Real;

            // Pop the offset
            int offset = (int)vmStack.Pop().Real;

            // Pop the name of the Array
            string name = vmStack.Pop().String;
            bool ignoreCase = vmStack.Pop().Real != 0d;

            // Lookup Array by name
            arrLookup(name, out Array array, true);
            if (!array.IsVector)
            {
                throw new BasicException(BasicError.ArrayNotVector);
            }

            // Sort the elements of the Array within the range [first-last]
            Variable[] items = array.Items;

            sortArray(items, offset, first, last, ignoreCase);
            return false;
        }

        /*******************************************************************/
        //
        // compareValues
        //
        /// <summary>
        /// Compares two values, numerically or as strings.
        /// </summary>
        /// <param name="lhs">The left value</param>
        /// <param name="rhs">The right value</param>
        /// <param name="ignoreCase">Whether strings are compared ignoring case</param>
        /// <returns>-1, 0 or 1 for numbers; the string comparison result otherwise</returns>
        /*******************************************************************/
        private int compareValues(Value lhs, Value rhs, bool ignoreCase)
        {

            // Only the kind of lhs decides how the comparison is made, and rhs is read the same
            // way.
            switch (lhs.Type)
            {
                case ValueType.Real:
                    // If either side is NaN, both tests fail and 0 is returned, so NaN compares
                    // equal to everything.
                    if (lhs.Real < rhs.Real)
                    {
                        return -1;
                    }

                    if (lhs.Real > rhs.Real)
                    {
                        return 1;
                    }

                    return 0;
                default:
                    // string.Compare can return any negative or positive number, not just -1 or 1.
                    // Callers only test the sign.
                    return ignoreCase
                        ? string.Compare(lhs.String, rhs.String, StringComparison.OrdinalIgnoreCase)
                        : string.Compare(lhs.String, rhs.String, StringComparison.Ordinal);
            }
        }

        /*******************************************************************/
        //
        // sortArray
        //
        /// <summary>
        /// Sorts the elements in an Array until the given range.
        /// This function is based on the Introsort algorithm.
        /// </summary>
        /// <param name="items">The Array to sort</param>
        /// <param name="offset">The offset works as follows:
        /// If offset == -1, then comparision is based only
        /// in the value of the Variable in the Array element.
        /// Otherwise, compairs based on the Value of the field
        /// within the Variable
        /// </param>
        /// <param name="first">The first index</param>
        /// <param name="last">The second index</param>
        /*******************************************************************/
        private void sortArray(Variable[] items, int offset, int first, int last, bool ignoreCase = false)
        {
            // Make sure both indicies are within the array bounds
            if (first < 0 || first >= items.Length || last < 0 || last >= items.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            if (first > last)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            // Sort the items in the Array using the Introsort Algorithm
            quickSort(items, offset, first, last, ignoreCase);
            // quickSort leaves the range as small runs that are in order relative to each other
            // but not sorted inside. This insertion pass finishes cheaply because no item has far
            // to move. The order of the two calls matters, because insertionSort relies on the
            // minimum lying near first.
            insertionSort(items, offset, first, last, ignoreCase);
        }


        /*******************************************************************/
        //
        // insertionSort
        //
        /// <summary>
        /// Final insertion sort pass of the Introsort algorithm.
        /// </summary>
        /// <param name="items">The Array to sort</param>
        /// <param name="offset">The field offset to compare, or -1 for the value</param>
        /// <param name="first">The first index</param>
        /// <param name="last">The last index</param>
        /*******************************************************************/
        private void insertionSort(Variable[] items, int offset, int first, int last, bool ignoreCase = false)
        {
            // Find the 'best average' item near the start
            int minIndex = first;
            // After quickSort, the smallest item is in the leftmost small run, which has at most
            // LVAR_TYPE + 1 items. Scanning first..first+LVAR_TYPE therefore finds the minimum of
            // the whole range. If the range was too short for quickSort to split, the scan covers
            // all of it.
            int num = first + LVAR_TYPE;
            if (num > last)
            {
                // Clamp so a short range is not scanned past last.
                num = last;
            }
            int result = 0;
            for (int i = first + 1; i <= num; i++)
            {
                Value lhs = offset == -1 ? items[i].Value : items[i].Fields[offset];
                Value rhs = offset == -1 ? items[minIndex].Value : items[minIndex].Fields[offset];
                result = compareValues(lhs, rhs, ignoreCase);
                if (result < 0)
                {
                    minIndex = i;
                }
            }

            // Bubble this item to the start
            if (first != minIndex)
            {
                // With the minimum at first, it acts as a sentinel. The shifting loop below always
                // stops at first + 1 at the latest, so num - 1 never leaves the range.
                Util.Swap(ref items[first], ref items[minIndex]);
            }

            // Insertion Sort
            for (int i = (first + 2); i <= last; i++)
            {
                // Starts at first + 2, because items[first] is the minimum and items[first + 1]
                // already sits in order after it.
                Value value = offset == -1 ? items[i].Value : items[i].Fields[offset];
                // Keep the element being inserted, because the shifting below overwrites items[i].
                Variable v = items[i];
                num = i;
                Value lhs2 = value;
                Value rhs2 = offset == -1 ? items[num - 1].Value : items[num - 1].Fields[offset];
                result = compareValues(lhs2, rhs2, ignoreCase);
                // Shift larger items one place right until one not greater than value is found.
                while (result < 0)
                {
                    items[num] = items[num - 1];
                    num--;
                    lhs2 = value;
                    rhs2 = offset == -1 ? items[num - 1].Value : items[num - 1].Fields[offset];
                    result = compareValues(lhs2, rhs2, ignoreCase);
                }
                // Drop the held element into the gap left by the shifting.
                items[num] = v;
            }

        }

        /*******************************************************************/
        //
        // quickSort
        //
        /// <summary>
        /// Quick sort pass of the Introsort algorithm; partitions larger
        /// than LVAR_TYPE are split until only small ones remain.
        /// </summary>
        /// <param name="items">The Array to sort</param>
        /// <param name="offset">The field offset to compare, or -1 for the value</param>
        /// <param name="first">The first index</param>
        /// <param name="last">The last index</param>
        /*******************************************************************/
        private void quickSort(Variable[] items, int offset, int first, int last, bool ignoreCase = false)
        {
            // An explicit stack of pending (first, last) pairs replaces recursion, with room for
            // 32 pairs. The smaller part is always worked on next and the larger one pushed, so
            // only about log2(n) ranges are ever pending, and 32 pairs cover any int-sized range.
            int[] array = new int[64];
            array[0] = first;
            array[1] = last;
            int num = 2;

            while (num != 0)
            {
                num -= 2;
                first = array[num];
                last = array[num + 1];
                // Ranges with LVAR_TYPE + 1 or fewer items are left for insertionSort.
                while (last - first > LVAR_TYPE)
                {
                    int num6 = 0;
                    // Median of three: the three compares below order the items so that
                    // items[first] <= items[num2] <= items[last].
                    int num2 = (first + last) / 2;
                    int result = 0;
                    Value lhs = offset == -1 ? items[first].Value : items[first].Fields[offset];
                    Value rhs = offset == -1 ? items[num2].Value :items[num2].Fields[offset];
                    result = compareValues(lhs, rhs, ignoreCase); 
                    
                    if (result > 0)
                    {
                        Util.Swap(ref items[first], ref items[num2]);
                    }

                    lhs = offset == -1 ? items[first].Value : items[first].Fields[offset];
                    rhs = offset == -1 ? items[last].Value : items[last].Fields[offset];
                    result = compareValues(lhs, rhs, ignoreCase);

                    if (result > 0)
                    {
                        Util.Swap(ref items[first], ref items[last]);
                    }
                    lhs = offset == -1 ? items[num2].Value : items[num2].Fields[offset];
                    rhs = offset == -1 ? items[last].Value : items[last].Fields[offset];
                    result = compareValues(lhs, rhs, ignoreCase);                    
                    if (result > 0)
                    {
                        Util.Swap(ref items[num2], ref items[last]);
                    }
                    // The median becomes the pivot. Because items[first] <= pivot <= items[last],
                    // these two items act as sentinels and keep both scans below inside the range.
                    Value value = offset == -1 ? items[num2].Value : items[num2].Fields[offset];
                    num6 = first;
                    num2 = last;
                    // Hoare-style partition: num2 walks down to an item <= pivot, num6 walks up to
                    // an item >= pivot, and each out-of-place pair is swapped until the scans
                    // cross.
                    while (true)
                    {
                        num2--;
                        lhs = offset == -1 ? items[num2].Value : items[num2].Fields[offset];
                        rhs = value;
                        result = compareValues(lhs, rhs, ignoreCase);
                        
                        if (result <= 0)
                        {
                            do
                            {
                                num6++;
                                lhs = offset == -1 ? items[num6].Value : items[num6].Fields[offset];
                                rhs = value;
                                result = compareValues(lhs, rhs, ignoreCase);
                                
                            }
                            while (result < 0);
                            // Once the scans meet or cross, items[first..num2] are <= pivot and
                            // items[num2 + 1..last] are >= pivot.
                            if (num6 >= num2)
                            {
                                break;
                            }
                            Util.Swap(ref items[num6], ref items[num2]);
                        }
                    }
                    // Push the larger part and keep working on the smaller one. This is what
                    // bounds the stack to 32 pairs.
                    if (num2 - first < last - num2)
                    {
                        array[num] = num2 + 1;
                        array[num + 1] = last;
                        num += 2;
                        last = num2;
                        continue;
                    }
                    array[num] = first;
                    array[num + 1] = num2;
                    num += 2;
                    first = num2 + 1;
                }
            }

        }

        /*******************************************************************/
        //
        // loadArray
        //
        /// <summary>
        /// This function will populate the contents of an Array object with 
        /// contents from a file.
        /// </summary>
        /// <param name="fileStream">The FileStream to read from</param>
        /// <param name="name">The name of the Array to populate</param>
        /*******************************************************************/
        private void loadArray(FileStream fileStream, string name)
        {
            
            // localResult records whether the name resolved to a local array. It is needed to
            // fetch the array again after it is redimensioned.
            bool localResult;
            Array arrayVariable;
            // Lookup the array object by name
            localResult = arrLookup(name, out arrayVariable, true);

            // Userdefined arrays are not allowed
            if (arrayVariable.VariableType == VariableType.UserDefined)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            // The reader is created with leaveOpen set to true. The stream belongs to the caller,
            // so an open numbered file stays usable, and several arrays can be read one after
            // another from its current position.
            try
            {
                // Read from file and populate array items
                using (BinaryReader reader = new BinaryReader(fileStream, Encoding.Default, true))
                {
                    // File layout, written by saveArray in the same order: the element type as an
                    // int, the dimension bounds, then one double or string per item.
                    VariableType variableType = (VariableType)Reader.ReadInt(reader);
                    int[] intArray = Reader.ReadIntArray(reader);
                    // The type is checked before redimensioning, so a mismatched file leaves the
                    // array as it was.
                    if (arrayVariable.VariableType != variableType)
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }

                    // This will override the old array with the new array
                    vmReDimArray(name, intArray, false);
                    // vmReDimArray replaces the Array object, so the earlier reference is stale.
                    // The array must be fetched again from the table it came from.
                    arrayVariable = (localResult == true) ? localArrays[name] : arrays[name];
                    Variable[] items = arrayVariable.Items;
                    if (isReal(variableType))
                    {
                        for (int k = 0; k < items.Length; k++)
                        {
                            // Read in real number into items
                            Value value = new Value(Reader.ReadDouble(reader));
                            // Every real type is stored as a double. castValue converts it to the
                            // array's own element type.
                            value = castValue(variableType, value);
                            items[k].Value = value;
                        }
                    }
                    else if (isString(variableType))
                    {
                        for (int k = 0; k < items.Length; k++)
                        {
                            // Read in string number into items
                            Value value = new Value(Reader.ReadString(reader));
                            items[k].Value = value;
                        }
                    }
                    else
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }
                }
            }
            catch (BasicException e)
            {
                throw e;
            }
            catch
            {
                // Any other failure, such as a truncated file, is reported as UnableToComplete. By
                // then the array may already have its new dimensions and only some of its items
                // read.
                throw new BasicException(BasicError.UnableToComplete);
            }
        
        }

        /*******************************************************************/
        //
        // cmdArrayLoad
        //
        /// <summary>
        /// This opcode will load the contents of the Array from a file.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdArrayLoad()
        {
            // Pop the name of the array
            string name = vmStack.Pop().String;

            // Pop the name of the path/file to load from
            string nameInfo = vmStack.Pop().String;

            // The array name is popped before the path, so the path was pushed first.
            string path = getFullPath(nameInfo);
            

            // Throw exception if the file does not exist
            if (!File.Exists(path))
            {
                // Checked up front so that a missing file is reported as FileNotFound with its
                // file name.
                throw new BasicException(BasicError.FileNotFound, Path.GetFileName(path));
            }

            // Open the file
            using (FileStream stream = new FileStream(path, System.IO.FileMode.Open))
            {
                // Load the Array from the Stream
                loadArray(stream, name);
            }

            return false;
        }


        /*******************************************************************/
        //
        // cmdArrayLoadFile
        //
        /// <summary>
        /// This function will load an Array from an open file.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdArrayLoadFile()
        {
            // Pop the arrayname
            string name = vmStack.Pop().String;

            // Pop the file index
            int index = (int)vmStack.Pop().Real;
            // Numbered files use indices 1 to 80, the same range as cmdFileOpen.
            if (index < 1 || index > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // Get the file struct
            FileInfo fileInfo = files[index];

            // Throw errors if the file does not exist
            FileStream fileStream = fileInfo.FileStream;
            // loadArray reads from the stream's current position and leaves the stream open.
            if (fileStream == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }

            // Load the Array from the Stream
            loadArray(fileStream, name);

            return false;
        }



        /*******************************************************************/
        //
        // saveArray
        //
        /// <summary>
        /// This function will save an Array contents to a Stream.
        /// </summary>
        /// <param name="fileStream">The Stream to save the Array contents to.</param>
        /// <param name="name">The Array name in the program.</param>
        /*******************************************************************/
        private void saveArray(FileStream fileStream, string name)
        {
            // Lookup the Array object by name
            arrLookup(name, out Array array, true);

            // Don't allow UserDefined arrays
            if (array.VariableType == VariableType.UserDefined)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }

            // leaveOpen is true here too, so the caller's stream stays open after the writer is
            // disposed.
            try
            {
                // Save the Array into the Stream
                using (BinaryWriter writer = new BinaryWriter(fileStream, Encoding.Default, true))
                {
                    VariableType variableType = array.VariableType;
                    Writer.Write(writer, (int)variableType);
                    // The dimension bounds are written so that loadArray can redimension the
                    // target before reading items.
                    Writer.Write(writer, array.Dimensions);
                    Variable[] items = array.Items;
                    if (isReal(variableType))
                    {
                        for (int i = 0; i < items.Length; i++)
                        {
                            // Every real type is written as a double, so loadArray reads doubles
                            // whatever the exact element type is.
                            Writer.Write(writer, items[i].Value.Real);
                        }
                    }
                    else if (isString(variableType))
                    {
                        for (int i = 0; i < items.Length; i++)
                        {
                            Writer.Write(writer, items[i].Value.String);
                        }
                    }
                    else
                    {
                        throw new BasicException(BasicError.TypeMismatch);
                    }
                }
            }
            catch (BasicException e)
            {
                throw e;
            }
            catch
            {
                // A failure partway through leaves the items written so far in the file.
                throw new BasicException(BasicError.UnableToComplete);
            }
        }


        /*******************************************************************/
        //
        // cmdArraySave
        //
        /// <summary>
        /// This function will save an array to the named output file.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdArraySave()
        {
            // Pop the name Array
            string name = vmStack.Pop().String;

            // Pop the name of the file
            string nameInfo = vmStack.Pop().String;

            // Create the file
            using (FileStream stream = new FileStream(getFullPath(nameInfo), System.IO.FileMode.Create))
            {
                // Save the Array to the stream
                saveArray(stream, name);
            }

            return false;
        }


        /*******************************************************************/
        //
        // cmdArraySaveFile
        //
        /// <summary>
        /// This function will save an Array to a file
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdArraySaveFile()
        {
            // Pop the name of the Array
            string name = vmStack.Pop().String;

            // Pop the index of the file
            int index = (int)vmStack.Pop().Real;
            if (index < 1 || index > MAX_FILES)
            {
                throw new BasicException(BasicError.IllegalQuantity);
            }

            // Get the File info
            FileInfo fileInfo = files[index];
            FileAccess fileAccess = fileInfo.FileAccess;

            // Throw exceptions on access/file does not exist
            FileStream fileStream = fileInfo.FileStream;
            if (fileStream == null)
            {
                throw new BasicException(BasicError.FileNotOpen);
            }

            // Only Stream and Output files may be written; Input and Append files are refused.
            if (fileAccess != FileAccess.Stream && fileAccess != FileAccess.Output)
            {
                throw new BasicException(BasicError.AccessDenied);
            }

            // Save the Array into the file
            saveArray(fileStream, name);

            return false;
        }
        

        /*******************************************************************/
        //
        //  cmdMatZer
        //
        /// <summary>
        /// This function will assigns 0 to every item of a matrix.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdMatZer()
        {
            // Pop the name Array
            Value value = vmStack.Pop();
            string name = value.String;

           
            //
            // Lookup the Array object
            arrLookup(name, out Array array, true);
            if (!array.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }

            Variable[] items = array.Items;
            // loop through each item and assign 0 
            for (int i=0;i<items.Length; i++) 
            {
                items[i].Value = Value.Zero;
            }
            

            return false;
        }

        /*******************************************************************/
        //
        //  cmdMatCon
        //
        /// <summary>
        /// This function will assigns 1 to every item of a matrix.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdMatCon()
        {
            // Pop the name Array
            Value value = vmStack.Pop();
            string name = value.String;


            //
            // Lookup the Array object
            arrLookup(name, out Array array, true);
            if (!array.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }

            Variable[] items = array.Items;
            // loop through each item and assign 1 
            for (int i = 0; i < items.Length; i++)
            {
                items[i].Value = Value.One;
            }
          

            return false;
        }


        /*******************************************************************/
        //
        //  cmdMatIdn
        //
        /// <summary>
        /// This function will fill a matrix with 0 and 
        /// fill the diagonals with 1.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdMatIdn()
        {
            // Pop the name Array
            Value value = vmStack.Pop();
            string name = value.String;


            //
            // Lookup the Array object
            arrLookup(name, out Array array, true);
            // An identity matrix needs a square matrix, so one diagonal bound serves for both
            // dimensions.
            if (!array.IsMatrixSquared)
            {
                throw new BasicException(BasicError.ArrayNotSquareMatrix);
            }

            Variable[] items = array.Items;
            // loop through each item and assign 0 
            for (int i = 0; i < items.Length; i++)
            {
                items[i].Value = Value.Zero;
            }
            // fill the diagonal with ones
            for (int loop = 0; loop <= array.Dimensions[1]; loop++)
            {
                // Dimensions holds the highest subscript, hence the <= loop. For example, a bound
                // of 2 sets [0,0], [1,1] and [2,2].
                int index = vmCalcIndex(array, [loop, loop]);

                items[index].Value = Value.One;
            }



            return false;
        }


        /*******************************************************************/
        //
        //  cmdMatInv
        //
        /// <summary>
        /// This function will the inverse of a matrix
        /// For the inspiration for this function I used the website: 
        ///  https://code.tutsplus.com/tutorials/how-to-compute-the-inverse-of-any-square-matrix--active-11684
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdMatInv()
        {
            // Pop the name Array
            Value value = vmStack.Pop();
            // The matrix to invert is popped first, so it was pushed last. The destination comes
            // off the stack second.
            string arrayNameToInvert = value.String;

            value = vmStack.Pop();
            string arrayNameToFill = value.String;
            //
            // Lookup the Array object of the matrix that will be inversed
            arrLookup(arrayNameToInvert, out Array arrayToInvert, true);
            if (!arrayToInvert.IsMatrixSquared)
            {
                throw new BasicException(BasicError.ArrayNotSquareMatrix);
            }
            // Only Single and Double matrices can be inverted.
            if (arrayToInvert.VariableType != VariableType.Single &&
                arrayToInvert.VariableType != VariableType.Double)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            // all is well let's get you that array
            Variable[] arrayInversedMatrix = arrayToInvert.Items;
            //
            // Lookup the Array object of the matrix that will be filled with the inverse
            //
            arrLookup(arrayNameToFill, out Array arrayToFillWithInverse, true);
            if (!arrayToFillWithInverse.IsMatrixSquared)
            {
                throw new BasicException(BasicError.ArrayNotSquareMatrix);
            }
            if (arrayToFillWithInverse.VariableType != VariableType.Single &&
            arrayToFillWithInverse.VariableType != VariableType.Double)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            Variable[] arrayResult = arrayToFillWithInverse.Items; 
            // throws an exception when the arrays have different sizes.

            if (arrayResult.Length != arrayInversedMatrix.Length)
            {
                // Both matrices are square, so equal item counts also mean equal dimensions.
                throw new BasicException(BasicError.BadSubscript);
            }

            //
            // Map the given arrays onto 1 big dimensional matrix:

            // The array has TO BE squared (arrayToInvert.IsMatrixSquared == true), 
            // therefore the number is the DIM numbers is one more then the amount of rows
            int dim = arrayToFillWithInverse.Dimensions[0] + 1;
            // here we will place the identity matrix beside matrix A
            // hence the [dim*2] columns
               
            double[,] doubleDimArray = new double[dim,dim*2];
                
            
            // The left half becomes the matrix to invert
            // The right half is initialized as the identity matrix (with same size)
            for (int i = 0; i < dim; i++)
            {
                // Builds the augmented matrix [A | I] with dim rows and 2*dim columns. For a bound
                // of 1 (a 2x2 matrix) it is 2x4.
                for (int j = 0; j < dim; j++)
                {
                    int indexMatrixA = vmCalcIndex(arrayToInvert, [i, j]);
                    doubleDimArray[i, j] = arrayInversedMatrix[indexMatrixA].Value.Real;
                    doubleDimArray[i, j+dim] = ((i == j) ? 1 : 0);

                }
            }

            // Because the work is done on a copy in doubles, source and destination may be the
            // same array. The destination is also left untouched if the matrix turns out to be
            // singular.
            for (int i=0; i<dim; i++)
            {
                // Find pivot by taking the max value in the column we are working on
                // this is important since we divide by n_i the first row entry which
                // may be close to 0, thus introducing large numerical errors
                int maxRowIndex = i;
                // Partial pivoting: only rows at or below i are searched, because the rows above
                // already hold finished pivots.
                for (int j = i + 1; j < dim; j++)
                {
                    if (System.Math.Abs(doubleDimArray[j, i]) > System.Math.Abs(doubleDimArray[maxRowIndex,i]))
                    {
                        maxRowIndex = j;
                    }
                }
                // swap the rows to PIVOT on 
                if (maxRowIndex != i)
                {
                    for (int j = 0; j < 2*dim; j++)
                    {
                        double tempVar = doubleDimArray[i,j];
                        doubleDimArray[i,j] = doubleDimArray[maxRowIndex,j];
                        doubleDimArray[maxRowIndex,j] = tempVar;

                    }
                }
                // Make sure matrix is invertible (check if we divide by 0)
                if (System.Math.Abs(doubleDimArray[i, i]) < 1e-5)
                {
                    // A pivot whose magnitude is below 1e-5 after row swapping is treated as
                    // singular. Nothing has been written to the destination yet.
                    throw new BasicException(BasicError.UnableToComplete);
                }
                // so here we start applying Gauss-Jordan elemination to reduce the left
                // matrix into an identity matrix by applying the same operations on the 
                // right one, which will then be the inverted matrix of A
                // normalize the first row
                double a = doubleDimArray[i, i];
                for (int j = 0; j < 2 * dim; j++)
                {
                    // a was read before the loop. Dividing by doubleDimArray[i, i] directly would
                    // divide every column after the pivot by 1.
                    doubleDimArray[i, j] /= a;
                }

                // reduce the other rows
                for (int j = 0; j < dim; j++)
                {
                    if (j != i)
                    {
                        // c is read before the inner loop, because that loop sets
                        // doubleDimArray[j, i] to 0 and later columns would otherwise use the
                        // changed value.
                        double c = doubleDimArray[j, i];
                        for (int k = 0; k < 2 * dim; k++)
                        {
                            doubleDimArray[j, k] -= c * doubleDimArray[i, k];
                        }
                    }
                }
            }
            // store the matrix we calculated into our arrayResult
            for (int i = 0; i < dim; i++)
            {
                for (int j = 0; j < dim; j++)
                {
                    int indexArrayString = vmCalcIndex(arrayToFillWithInverse, [i, j]);
                    // assigns value from right half of matrix (first half is identity) to arrayResult
                    Value value_test = new Value(doubleDimArray[i, j + dim]);
                    // Converted to the destination's element type before storing.
                    value_test = castValue(arrayToFillWithInverse.VariableType, value_test);
                    arrayResult[indexArrayString].Value = value_test;
                }
            }

            return false;
        }

        /*******************************************************************/
        //
        //  cmdMatTrn
        //
        /// <summary>
        /// This function will store the transpose of a matrix in another matrix.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdMatTrn()
        {
            // Pop the name Array
            Value value = vmStack.Pop();
            // The source is popped first and the destination second.
            string nameToTranspose = value.String;

            value = vmStack.Pop();
            string nameToFill = value.String;

            //
            // Lookup the Array object of the matrix that will be transposed
            arrLookup(nameToTranspose, out Array arrayToTranspose, true);
            if (!arrayToTranspose.IsMatrixSquared)
            {
                throw new BasicException(BasicError.ArrayNotSquareMatrix);
            }
            // all is well let's get you that array
            Variable[] itemsToTranspose = (Variable[])arrayToTranspose.Items.Clone();
            //
            // Lookup the Array object of the matrix that will be filled
            arrLookup(nameToFill, out Array arrayToFill, true);
            if (!arrayToFill.IsMatrixSquared)
            {
                throw new BasicException(BasicError.ArrayNotSquareMatrix);
            }
            Variable[] items2 = arrayToFill.Items;
            // throws an exception when the arrays have different sizes.
            if (items2.Length != itemsToTranspose.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            // The loops run to the inclusive bounds. For example, with bounds of 2 the element at
            // [0, 2] is written to [2, 0].
            for (int indexRow=0; indexRow <= arrayToTranspose.Dimensions[0]; indexRow++)
            {
                for(int indexColumn = 0; indexColumn <= arrayToTranspose.Dimensions[1]; indexColumn++)
                {
                    // fill arrayToFill[indexColumn][indexRow] with the entry at arrayToTranspose[indexRow][indexColumn]
                    // to get the right index for [indexRow][indexColumn] we use vmCalcIndex
                    int indexForArrayToFill = vmCalcIndex(arrayToFill, [indexColumn, indexRow]);
                    int indexForArrayToTranspose = vmCalcIndex(arrayToTranspose, [indexRow, indexColumn]);
                    // The element is assigned as it is, with no castValue, unlike the other matrix
                    // copies.
                    items2[indexForArrayToFill] = itemsToTranspose[indexForArrayToTranspose];
                } // switch rows and columns for the entry
            }
            return false;
        }

        /*******************************************************************/
        //
        //  cmdMatAssignment
        //
        /// <summary>
        /// This function will copy every item of a matrix into another matrix.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdMatAssignment()
        {
            // Pop the name Array
            Value value = vmStack.Pop();
            // The source is popped first and the destination is the second name.
            string nameArray1 = value.String;
            value = vmStack.Pop();
            string nameArray2 = value.String;

            //
            // Lookup the Array object of the matrix1
            arrLookup(nameArray1, out Array array1, true);
            if (!array1.IsMatrixSquared)
            {
                throw new BasicException(BasicError.ArrayNotSquareMatrix);
            }
            // all is well let's get you that array
            Variable[] items1 = array1.Items;
            //
            // Lookup the Array object of the matrix2
            arrLookup(nameArray2, out Array array2, true);
            if (!array2.IsMatrixSquared)
            {
                throw new BasicException(BasicError.ArrayNotSquareMatrix);
            }
            Variable[] items2 = array2.Items;
            // throws an exception when the arrays have different sizes.
            if (items2.Length != items1.Length)
            {
                // Both matrices are square with equal item counts, so they have the same
                // dimensions and flat index i is the same [row, column] in each.
                throw new BasicException(BasicError.BadSubscript);
            }

            for (int i=0; i<items2.Length;i++)
            {
                // fill items2 with the items from items1
                // assign the entry of array1 to array2 for each item, differences are caused by array2 being
                // a float, hence the castValue.
                Value value_test = new Value(items1[i].Value.Real);
                value_test = castValue(array2.VariableType, value_test);
                items2[i].Value = value_test;
            }
            return false;
        }
        /*******************************************************************/
        //
        //  cmdMatAdd
        //
        /// <summary>
        /// This function will add two matrices and store the result in a third.
        /// </summary>
        /// <returns>false</returns>
        //
        // This function just adds the the double array by treating them as linear lists with length dim*dim.
        /*******************************************************************/
        private bool cmdMatAdd()
        {
            // Pop the name Array
            Value value = vmStack.Pop();
            string nameArray1 = value.String;
            value = vmStack.Pop();
            string nameArray2 = value.String;
            value = vmStack.Pop();
            string nameArray3 = value.String;

            //
            // Lookup the Array object of the matrix1
            arrLookup(nameArray1, out Array array1, true);
            if (!array1.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            // all is well let's get you that array
            Variable[] items1 = array1.Items;
            //
            // Lookup the Array object of the matrix2
            arrLookup(nameArray2, out Array array2, true);
            if (!array2.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            // The two operands must agree in both bounds. The result matrix is only checked for
            // item count.
            Variable[] items2 = array2.Items;
            // check if the arrays are the same size:
            if (array2.Dimensions[0]!=array1.Dimensions[0] ||
                array2.Dimensions[1]!=array1.Dimensions[1])
            {
                throw new BasicException(BasicError.BadSubscript);
            }
            // if so, make sure that the resulting array can hold all the items in it
            arrLookup(nameArray3,out Array array3, true);
            if (!array3.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            Variable[] items3 = array3.Items;
            // Since only the result's item count is checked, items are combined by flat index.
            if (items3.Length!=items2.Length || items2.Length!=items1.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            // This is super easy now, just loop through the items in the Array
            // and add them together, store the result in the matrix that should store the result
            // corresponding to the 3rd input value
            for (int i = 0; i < items3.Length; i++)
            {
                // Element-wise over flat storage. This works because both operands have the same
                // shape and therefore the same layout.
                Value value_test = new Value(items2[i].Value.Real + items1[i].Value.Real);
                value_test = castValue(array3.VariableType, value_test);
                items3[i].Value = value_test;
            }
            return false;
        }








        /*******************************************************************/
        //
        //  cmdMatSubtract
        //
        /// <summary>
        /// This function will subtract two matrices and store the result in a third.
        /// </summary>
        /// <returns>false</returns>
        //
        // This function just substracts the the double array by treating them as linear lists with length dim*dim.
        /*******************************************************************/
        private bool cmdMatSubtract()
        {
            // Pop the name Array
            Value value = vmStack.Pop();
            string nameArray1 = value.String;
            value = vmStack.Pop();
            string nameArray2 = value.String;
            value = vmStack.Pop();
            string nameArray3 = value.String;

            //
            // Lookup the Array object of the matrix1
            arrLookup(nameArray1, out Array array1, true);
            if (!array1.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            // all is well let's get you that array
            Variable[] items1 = array1.Items;
            //
            // Lookup the Array object of the matrix2
            arrLookup(nameArray2, out Array array2, true);
            if (!array2.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            Variable[] items2 = array2.Items;
            // check if the arrays are the same size:
            if (array2.Dimensions[0] != array1.Dimensions[0] ||
                array2.Dimensions[1] != array1.Dimensions[1])
            {
                throw new BasicException(BasicError.BadSubscript);
            }
            // if so, make sure that the resulting array can hold all the items in it
            arrLookup(nameArray3,out Array array3, true);
            if (!array3.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            Variable[] items3 = array3.Items;
            if (items3.Length != items2.Length || items2.Length != items1.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            // This is super easy now, just loop through the items in the Array
            // and subtract them, store the result in the matrix that should store the result
            // corresponding to the 3rd input value
            for (int i = 0; i < items3.Length; i++)
            {
                // The order matters: the result is array2 minus array1, where array2 is the name
                // pushed before array1.
                Value value_test = new Value(items2[i].Value.Real - items1[i].Value.Real);
                value_test = castValue(array3.VariableType, value_test);
                items3[i].Value = value_test;
            }
            return false;
        }

        /*******************************************************************/
        //
        //  cmdMatMultiply
        //
        /// <summary>
        /// This function will multiply 2 matrices and stores the result in the 3rd
        /// matrix (array).
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdMatMultiply()
        {
            // Pop the name Array
            Value value = vmStack.Pop();
            string nameArray1 = value.String;
            value = vmStack.Pop();
            string nameArray2 = value.String;
            value = vmStack.Pop();
            string nameArray3 = value.String;
            //
            // Lookup the Array object of the matrix1
            arrLookup(nameArray1, out Array array1, true);
            if (!array1.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            if (array1.VariableType != VariableType.Single &&
                array1.VariableType != VariableType.Double)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            // all is well let's get you that array
            // The operands are read from copies, so a result that is also an operand does not feed
            // back into the sums.
            Variable[] items1 = (Variable[])array1.Items.Clone();
            //
            // Lookup the Array object of the matrix2
            arrLookup(nameArray2, out Array array2, true);
            if (!array2.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            if (array2.VariableType != VariableType.Single &&
                array2.VariableType != VariableType.Double)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            Variable[] items2 = (Variable[])array2.Items.Clone();

            // if so, make sure that the resulting array can hold all the items in it
            arrLookup(nameArray3,out Array array3, true);
            if (!array3.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            if (array3.VariableType != VariableType.Single &&
                array3.VariableType != VariableType.Double)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            Variable[] items3 = array3.Items;
            // Only item counts are compared here. The loops below take their bounds from the
            // operands' dimensions.
            if (items3.Length != items2.Length || items2.Length != items1.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }

            // Get all the Dimensions
            int dim2 = array2.Dimensions[0]; // this gets for example 2
            // dim2 and dim2_1 are array2's row and column bounds, and dim1 is array1's column
            // bound. All are highest subscripts, hence the <= loops.
            int dim2_1 = array2.Dimensions[1];
            int dim1 = array1.Dimensions[1];
            // this loops is just to basically fill out the resulting matrix item
            // by item
            for (int i=0; i <=dim2; i++)
            {
                for (int j=0; j <=dim1; j++)
                {
                    double result = 0;
                    for ( int k = 0; k <= dim2_1; k++)
                    {
                        // result[i, j] is the sum over k of array2[i, k] * array1[k, j], so array2
                        // is the left operand. For example, [[1,2],[3,4]] times [[5,6],[7,8]]
                        // gives [[19,22],[43,50]].
                        int indexInput = vmCalcIndex(array2, [i, k]);
                        int indexMultiplier = vmCalcIndex(array1, [k, j]);
                        result = result + items2[indexInput].Value.Real * items1[indexMultiplier].Value.Real;
                    }
                    // remove tiny floating point errors
                    int index_output = vmCalcIndex(array3, [i, j]);
                    // Any sum with a magnitude below 1e-5 is stored as 0, including genuinely
                    // small values.
                    if (System.Math.Abs(result) < 1e-5) { result = 0; }
                    Value value_test = new Value(result);
                    value_test = castValue(array3.VariableType, value_test);
                    items3[index_output].Value = value_test;
                }
            }

            return false;
        }
        /*******************************************************************/
        //
        //  cmdMatMultiplyScalar
        //
        /// <summary>
        /// This function will multiply a matrix and a scalar and stores the result in the 3rd
        /// matrix (array).
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdMatMultiplyScalar()
        {
            // Pop the name Array
            Value value = vmStack.Pop();
            // Pop order is matrix name, then scalar, then result name.
            string nameArray = value.String;
            value = vmStack.Pop();
            double variable = value.Real;
            value = vmStack.Pop();
            string nameArray3 = value.String;
            //
            // Lookup the Array object of the matrix1
            arrLookup(nameArray, out Array array1, true);
            if (!array1.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            if (array1.VariableType != VariableType.Single &&
                array1.VariableType != VariableType.Double)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            // all is well let's get you that array
            Variable[] items1 = array1.Items;
            //
            // Lookup the Array object of the result matrix
            arrLookup(nameArray3, out Array array3, true);
            if (!array3.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }
            if (array3.VariableType != VariableType.Single &&
                array3.VariableType != VariableType.Double)
            {
                throw new BasicException(BasicError.TypeMismatch);
            }
            Variable[] items3 = array3.Items;
            if (items3.Length > items1.Length)
            {
                throw new BasicException(BasicError.BadSubscript);
            }
            // Loops over the result's items and reads the source at the same flat index.
            for (int i=0; i<items3.Length;i++)
            {
                // multiply every item with the scalar
                Value value_test = new Value(items1[i].Value.Real * variable);
                value_test = castValue(array3.VariableType, value_test);
                items3[i].Value = value_test;
            }
            return false;
        }

        /*******************************************************************/
        //
        //  cmdMatPrint
        //
        /// <summary>
        /// This function will print a given matrix with the given format
        /// given in the use, if the format is blank "", then it will 
        /// simply print it as is.
        /// </summary>
        /// <returns>false</returns>
        /*******************************************************************/
        private bool cmdMatPrint()
        {
            // Pop the format string
            Value value = vmStack.Pop();
            string formatString = value.String;

            value = vmStack.Pop();
            string nameArray = value.String;

           
            //
            // Lookup the Array object
            arrLookup(nameArray, out Array array, true);
            if (!array.IsMatrix)
            {
                throw new BasicException(BasicError.ArrayNotMatrix);
            }

            Variable[] items = array.Items;

            // Starts the matrix on a fresh line if earlier output left the cursor partway along a
            // line.
            if (basicView.CursorX != 0)
            {
                basicView.TextPrintLine();
            }

            int dim = array.Dimensions[1] + 1; // add +1 because we want to print this matrix in 
            // the regular start at [0][0] instead of [1][1]


            for (int indexRow2=0; indexRow2 < array.Dimensions[0]+1; indexRow2++)
            {
                for (int index=0; index<dim; index++)
                {
                    int indexRow = vmCalcIndex(array, [indexRow2, index]);
                    double value1 = items[indexRow].Value.Real;

                    string outputString = "";

                    int width;

                    // An empty format uses double.ToString with the current culture settings.
                    if (formatString == "")
                    {
                        outputString = value1.ToString();

                    }
                    else
                    {
                        outputString = Util.PrintUsing(formatString, value1, out bool isError);
                        if (isError)
                        {
                            // A format that PrintUsing cannot apply is reported as a syntax error.
                            throw new BasicException(BasicError.SyntaxError);
                        }
                    }
                    basicView.TextPrint(outputString, false);
                    // introduce extra space so that different numbers are
                    // aligned to the next print zone
                    width = zone - (basicView.CursorX % zone);
                    // Pads to the next zone boundary. For example, with a zone width of 10 and the
                    // cursor at column 23, 7 spaces move it to 30. At exactly 20 a full 10 are
                    // added, so numbers are always separated.
                    outputString = new string(' ', width);


                    basicView.TextPrint(outputString, false);


                }
                    // One printed line per matrix row.
                    basicView.TextPrintLine();
             }


            return false;
        }
       

        

    }
}
