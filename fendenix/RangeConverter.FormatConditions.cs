/*
 * Finds the first conditional-format rule on a cell whose condition currently holds, returning
 * null if none does. Cell-value rules evaluate Formula1 (and Formula2) on the cell's sheet, pass
 * the results through GetEvaluateValue and compare them with the cell's value. Any other
 * FormatCondition has its Formula1 rewritten for this cell and evaluated as a boolean. Rules are
 * tried in collection order, and the first match wins.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Linq;
using Application = Microsoft.Office.Interop.Excel.Application;


namespace fendenix
{
    partial class RangeConverter
    {


        private FormatCondition GetActiveCondition(Range currentCell)
        {
            // Stays null when the cell has no rules or none of them holds.
            FormatCondition activeFormat = null;

            if (currentCell.FormatConditions.Count > 0)
            {
                
                
                // Only the formula branch uses the application, for ConvertFormula.
                Application app = iPushPullRibbon.CurrentInstance.ExcelApp;
                
               
                
                // Colour scales, data bars and icon sets are not FormatCondition objects and are
                // passed over.
                foreach (FormatCondition c in currentCell.FormatConditions.OfType<FormatCondition>())
                {
                    // Cell-value rules compare the cell against Formula1 (and Formula2 for between
                    // rules) evaluated by Excel on the cell's sheet; every other rule type goes to
                    // the formula branch below.
                    if (c.Type == (int)XlFormatConditionType.xlCellValue)
                    {
                        switch ((XlFormatConditionOperator)c.Operator)
                        {

                            // Each case tests only its own operator and sets activeFormat on
                            // success, which the check after the switch turns into an exit from
                            // the loop.
                            case XlFormatConditionOperator.xlEqual:

                                // The comparisons are dynamic, because both Value and the
                                // evaluated result are dynamic; a cell value that cannot be
                                // compared with the evaluated result throws at run time.
                                if (currentCell.Value == GetEvaluateValue(currentCell.Worksheet.Evaluate(c.Formula1)))
                                {
                                    activeFormat = c;
                                }
                                break;
                            case XlFormatConditionOperator.xlNotEqual:

                                if (currentCell.Value != GetEvaluateValue(currentCell.Worksheet.Evaluate(c.Formula1)))
                                {
                                    activeFormat = c;
                                }
                                break;
                            case XlFormatConditionOperator.xlGreater:

                                if (currentCell.Value > GetEvaluateValue(currentCell.Worksheet.Evaluate(c.Formula1)))
                                {
                                    activeFormat = c;
                                }

                                break;
                            case XlFormatConditionOperator.xlGreaterEqual:

                                if (currentCell.Value >= GetEvaluateValue(currentCell.Worksheet.Evaluate(c.Formula1)))
                                {
                                    activeFormat = c;
                                }

                                break;
                            case XlFormatConditionOperator.xlLess:

                                if (currentCell.Value < GetEvaluateValue(currentCell.Worksheet.Evaluate(c.Formula1)))
                                {
                                    activeFormat = c;
                                }
                                break;
                            case XlFormatConditionOperator.xlLessEqual:

                                if (currentCell.Value <= GetEvaluateValue(currentCell.Worksheet.Evaluate(c.Formula1)))
                                {
                                    activeFormat = c;
                                }
                                break;
                            // Inclusive at both ends: with Formula1 giving 1 and Formula2 giving
                            // 10, a value of 10 matches.
                            case XlFormatConditionOperator.xlBetween:

                                if (currentCell.Value >= GetEvaluateValue(currentCell.Worksheet.Evaluate(c.Formula1)) && currentCell.Value <= GetEvaluateValue(currentCell.Worksheet.Evaluate(c.Formula2)))
                                {
                                    activeFormat = c;
                                }
                                break;
                            // Strictly outside the bounds: with 1 and 10 as bounds, 10 does not
                            // match but 11 does.
                            case XlFormatConditionOperator.xlNotBetween:

                                if (currentCell.Value < GetEvaluateValue(currentCell.Worksheet.Evaluate(c.Formula1)) || currentCell.Value > GetEvaluateValue(currentCell.Worksheet.Evaluate(c.Formula2)))
                                {
                                    activeFormat = c;
                                }
                                break;
                            // Other operators leave activeFormat null, so the loop moves on to the
                            // next rule.
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // The cell's Parent is assigned to a Worksheet, and the rewritten formula
                        // is evaluated there.
                        Worksheet currentSheet = currentCell.Parent;
                        int currentRow = currentCell.Row;
                        int currentCol = currentCell.Column;
                        // Plain text substitution: on a cell in row 5, "=MOD(ROW(),2)=0" becomes
                        // "=MOD(5,2)=0" before evaluation.
                        string formula = c.Formula1.Replace("ROW()", currentRow.ToString());
                        formula = formula.Replace("COLUMN()", currentCol.ToString());

                        // Converting to R1C1 and back passes currentCell as the RelativeTo
                        // argument of the second call, so relative references come back anchored
                        // at this cell.
                        formula = app.ConvertFormula(formula, XlReferenceStyle.xlA1, XlReferenceStyle.xlR1C1);
                        formula = app.ConvertFormula(formula, XlReferenceStyle.xlR1C1, XlReferenceStyle.xlA1, Type.Missing, currentCell);

                        // The evaluated result is used directly as a condition, so a result that
                        // is not a boolean throws at run time.
                        if (currentSheet.Evaluate(formula))
                        {
                            activeFormat = c;
                        }
                    }
                    // Stops at the first holding rule, so later rules are never evaluated once one
                    // matches.
                    if (activeFormat != null)
                    {
                        break;
                    }

                }

            }
            // Either the matching FormatCondition or null.
            return activeFormat;
        }
    } 
}
