/*
 * Gathers the font names used inside an embedded chart and adds them to a FontUsageCollector.
 * Text-frame parts such as the title, legend, axis titles and data labels are read through
 * ScanChartTextRangeForFonts with a deferred accessor. Tick labels go straight to AddFontNames
 * through their Font object. The chart reference is released last, after all the nested objects.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        /// <summary>
        /// 内嵌图表字体扫描：
        /// 通过图表标题、图例、坐标轴标题 / 刻度标签以及数据标签采集所有字体名。
        /// 坐标轴与数据系列逐个独立 catch，单个对象失败不影响其它对象继续采集。
        /// </summary>
        private static void ScanChartForFonts(dynamic shape, FontUsageCollector fonts)
        {
            dynamic chart = null;
            try
            {
                // The HasTitle and HasLegend checks below have no catch of their own, so a throw
                // there jumps to the outer empty catch and ends the scan of this chart without an
                // error.
                chart = shape.Chart;

                // 1) 图表标题
                if (Convert.ToInt32(chart.HasTitle) != 0)
                {
                    // The range is passed as a lambda, so the helper evaluates the COM chain
                    // itself; the intermediate title, format and frame objects are neither held
                    // nor released here.
                    ScanChartTextRangeForFonts(() => chart.ChartTitle.Format.TextFrame2.TextRange, fonts);
                }

                // 2) 图例
                if (Convert.ToInt32(chart.HasLegend) != 0)
                {
                    ScanChartTextRangeForFonts(() => chart.Legend.Format.TextFrame2.TextRange, fonts);
                }

                // 3) 坐标轴（X/Y/Z，主/次）：标题 + 刻度标签都可能带自定义字体
                for (int axisType = 1; axisType <= 3; axisType++)
                {
                    // axisType 1 to 3 and axisGroup 1 to 2 give six Axes calls per chart.
                    // Combinations the chart lacks throw and are absorbed by the empty catch
                    // below.
                    for (int axisGroup = 1; axisGroup <= 2; axisGroup++)
                    {
                        dynamic axis = null;
                        dynamic tickLabels = null;
                        dynamic axisFont = null;
                        try
                        {
                            // If Axes throws, axis stays null and the null check in the title step
                            // skips it.
                            axis = chart.Axes(axisType, axisGroup);
                            tickLabels = axis.TickLabels;
                            axisFont = tickLabels.Font;
                            AddFontNames(axisFont, fonts);
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // Only the tick-label objects are released here; axis stays alive for
                            // the title check and is released after that check.
                            ReleaseComReference(axisFont);
                            ReleaseComReference(tickLabels);
                        }

                        try
                        {
                            if (axis != null && Convert.ToInt32(axis.HasTitle) != 0)
                            {
                                ScanChartTextRangeForFonts(() => axis.AxisTitle.Format.TextFrame2.TextRange, fonts);
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
                            ReleaseComReference(axis);
                        }
                    }
                }

                // 4) 数据系列：每个系列可能有自己的数据标签字体。
                dynamic seriesCollection = null;
                try
                {
                    seriesCollection = chart.SeriesCollection();
                    dynamic seriesCount = Convert.ToInt32(seriesCollection.Count);
                    for (int index = 1; index <= seriesCount; index++)
                    {
                        dynamic series = null;
                        try
                        {
                            try
                            {
                                series = seriesCollection.Item(index);
                                // Series without data labels are skipped; the continue still
                                // passes through the finally that releases the series.
                                if (Convert.ToInt32(series.HasDataLabels) == 0)
                                {
                                    continue;
                                }

                                // DataLabels is called with no argument to get the series' whole
                                // label collection.
                                ScanChartTextRangeForFonts(() => series.DataLabels().Format.TextFrame2.TextRange, fonts);
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            ReleaseComReference(series);
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    // The collection is released after every series has been visited, or after the
                    // count or lookup failed.
                    ReleaseComReference(seriesCollection);
                }
            }
            catch
            {
            }
            finally
            {
                ReleaseComReference(chart);
            }
        }
    }
}
