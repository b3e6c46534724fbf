/*
 * A named, linkable list of standard values with a unit type and a permanent flag. Values stay
 * sorted, ascending for "pI (Ascending)" and descending otherwise, because AddWeight inserts in
 * place and SetMWUnitType(int) re-sorts; the unit strings also drive the duplicate check,
 * conversion factors and formatting.
 */
namespace CALTADEX.Port.D;

internal class Standard{
protected string name;protected Standard next;protected string mw_unit_type;
protected CArray<float> weights=new ();protected bool permanent;public Standard GetNext() { return next; }
public void SetNext(Standard new_next) { next = new_next; }public string GetStdName() { return name; }
public void SetName(string new_name) { name = new_name; }public bool IsPermanent() { return permanent; } 
public string GetMWUnitType() { return mw_unit_type; }public int GetNoWeights() { return weights.GetSize(); }
/// <summary>
/// The hash uses only the number of weights, since Equals compares only the weights.
/// </summary>
public override int GetHashCode() { return weights.GetSize(); }
public Standard() { next = null; mw_unit_type = "Molecular Weight"; permanent = false; }
/// <summary>
/// Copies name, unit type and each weight into this object's own array; next and permanent are
/// reset rather than copied.
/// </summary>
public Standard(Standard pStd) : base() {
next = null; permanent = false; if (pStd != null)
{ name = pStd.name; mw_unit_type = pStd.mw_unit_type; weights.SetSize(pStd.weights.GetSize());
for (int i = 0; i < weights.GetSize(); i++) { weights[i] = pStd.weights[i]; } } else { name = "New Standard"; } }
/// <summary>
/// Non-positive values are ignored; pI types throw for values above 14, while 14 itself passes.
/// </summary>
public void AddWeight(float weight) { if (weight <= 0.0f) { return; }
if (mw_unit_type == "pI (Descending)" || mw_unit_type == "pI (Ascending)") { if(weight>14.0f){ throw new Exception("Please enter a value under 14 for pI"); } }
bool bFound; int i; bFound = false;
// For Molecular Weight, Base Pairs and Bases, duplicates compare integer parts, so 1500.7 matches
// 1500.2; other units need exact equality, and a duplicate is dropped without notice.
for (i = 0; i < weights.GetSize(); i++)
{ if (mw_unit_type != "Molecular Weight" && mw_unit_type != "Base Pairs" && mw_unit_type != "Bases")
{ if (weight == weights[i]) { bFound = true; } } else { if ((int)weight == (int)weights[i]) { bFound = true; } } }
if (bFound) { return; }
// Inserts before the first larger value when ascending, or the first smaller one otherwise: adding
// 30 to {100,50,10} stops at 10 and gives {100,50,30,10}.
int n; if (mw_unit_type == "pI (Ascending)") { n = weights.GetSize();
for (int j = 0; j < weights.GetSize(); j++) { if (weight < weights[j]) { n = j; break; } } weights.InsertAt(n, weight); }
else { n = weights.GetSize();
for (int j = 0; j < weights.GetSize(); j++) { if (weight > weights[j]) { n = j; break; } } weights.InsertAt(n, weight); }
}
public void DeleteWeight(int index) { if (permanent) { return; } if (index == -1 || weights.GetSize() == 0) { return; } weights.RemoveAt(index); }
/// <summary>
/// Codes 0 to 7 choose the unit and any other code keeps the current one; the weights are re-sorted
/// either way and the result is always true.
/// </summary>
public bool SetMWUnitType(int new_type)
{ switch (new_type) { case 0: { mw_unit_type = "Molecular Weight"; break; }
case 1: { mw_unit_type = "Molecular Weight (kDa)"; break; }
case 2: { mw_unit_type = "pI (Ascending)"; break; }
case 3: { mw_unit_type = "pI (Descending)"; break; }
case 4: { mw_unit_type = "Base Pairs"; break; }
case 5: { mw_unit_type = "Base Pairs (kb)"; break; }
case 6: { mw_unit_type = "Bases"; break; }
case 7: { mw_unit_type = "Bases (kb)"; break; } }
// Insertion sort in place; values are not re-checked for duplicates under the new unit.
if (mw_unit_type == "pI (Ascending)")
{ for (int i = 1; i < weights.GetSize(); i++)
{ double value_to_insert = weights[i]; int j = i - 1; while (j >= 0 && weights[j] > value_to_insert) { weights[j + 1] = weights[j]; j--; } weights[j + 1] = (float)value_to_insert; } }
else
{ for (int i = 1; i < weights.GetSize(); i++)
{ double value_to_insert = weights[i]; int j = i - 1; while (j >= 0 && weights[j] < value_to_insert) { weights[j + 1] = weights[j]; j--; } weights[j + 1] = (float)value_to_insert; } }
return true; }
/// <summary>
/// Sets any string without validation and without re-sorting; a permanent standard is refused.
/// </summary>
public bool SetMWUnitType(string string_type) { if (permanent) { return false; } mw_unit_type = string_type; return true; }
/// <summary>
/// -1 marks an index outside the list.
/// </summary>
public double GetWeight(int index) { if ((weights.GetSize() > index) && (0 <= index)) { return weights[index]; } return -1; }
/// <summary>
/// Name, next and permanent are left untouched.
/// </summary>
public void AssignDataFrom(Standard pOther){ mw_unit_type = pOther.mw_unit_type; weights.RemoveAll(); for (int i = 0; i < pOther.weights.GetSize(); i++) { weights.Add(pOther.weights[i]); } }
/// <summary>
/// Returns the first index within 0.0001 of mw_value, or -1 if none.
/// </summary>
public int FindWeightIndex(double mw_value) {
int index = -1;
for (int i = 0; i < weights.GetSize(); i++) { if (Math.Abs(weights[i] - mw_value) < 0.0001) { index = i; break; } } return index; }
/// <summary>
/// Only the weights are compared: equal counts and each pair within 0.0001 in order; name and unit
/// type are ignored.
/// </summary>
public override bool Equals(object obj) { Standard std = obj as Standard;
if (std != null)
{ if (weights.GetSize() != std.weights.GetSize()) { return false; }
bool bDataMatch = true; for (int i = 0; i < weights.GetSize(); i++) {
if (Math.Abs(weights[i] - std.weights[i]) > 0.0001) { bDataMatch = false; break; }
} return bDataMatch; } return false; }
/// <summary>
/// Identical strings are always convertible; otherwise only a plain unit and its kDa or kb form
/// pair up, so the two pI types convert only to themselves.
/// </summary>
public static bool IsUnitsConversionPossible(string strMWUnits1, string strMWUnits2) { if (strMWUnits1 == strMWUnits2) { return true; }
if (strMWUnits1 == "Molecular Weight" || strMWUnits1 == "Molecular Weight (kDa)") { if (strMWUnits2 == "Molecular Weight" || strMWUnits2 == "Molecular Weight (kDa)") { return true; } }
if (strMWUnits1 == "Base Pairs" || strMWUnits1 == "Base Pairs (kb)") { if (strMWUnits2 == "Base Pairs" || strMWUnits2 == "Base Pairs (kb)") { return true; } }
if (strMWUnits1 == "Bases" || strMWUnits1 == "Bases (kb)") { if (strMWUnits2 == "Bases" || strMWUnits2 == "Bases (kb)") { return true; } }
return false; }
/// <summary>
/// 1e-3 toward the kDa or kb form and 1e3 back, with 1.0 for identical or non-convertible pairs:
/// Base Pairs to Base Pairs (kb) turns 2500 into 2.5.
/// </summary>
public static double GetUnitsConversionFactor(string strMWUnitsFrom, string strMWUnitsTo) { if (!IsUnitsConversionPossible(strMWUnitsFrom, strMWUnitsTo)) { return 1.0; }
if (strMWUnitsFrom == "Molecular Weight" && strMWUnitsTo == "Molecular Weight (kDa)") { return 1e-3; } if (strMWUnitsFrom == "Molecular Weight (kDa)" && strMWUnitsTo == "Molecular Weight") { return 1e3; }
if (strMWUnitsFrom == "Base Pairs" && strMWUnitsTo == "Base Pairs (kb)") { return 1e-3; } if (strMWUnitsFrom == "Base Pairs (kb)" && strMWUnitsTo == "Base Pairs") { return 1e3; }
if (strMWUnitsFrom == "Bases" && strMWUnitsTo == "Bases (kb)") { return 1e-3; } if (strMWUnitsFrom == "Bases (kb)" && strMWUnitsTo == "Bases") { return 1e3; } return 1.0; }
/// <summary>
/// strMWValue receives the formatted text; the result says whether the type is one of the known
/// ones.
/// </summary>
public bool FormatMWValue(string strMWType, double dMWValue, out string strMWValue)
{ if (strMWType == "pI (Ascending)" || strMWType == "pI (Descending)")
{ strMWValue = $"{dMWValue:f2}"; return true; } else if (strMWType == "Molecular Weight (kDa)" || strMWType == "Base Pairs (kb)" || strMWType == "Bases (kb)")
{ strMWValue = $"{dMWValue:f3}"; return true; } else if (strMWType == "Molecular Weight" || strMWType == "Base Pairs" || strMWType == "Bases")
{ strMWValue = $"{dMWValue:f0}"; return true; } strMWValue = $"{dMWValue:f3}"; return false; }
}
