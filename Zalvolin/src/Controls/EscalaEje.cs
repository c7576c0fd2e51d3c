/*
 * Works out a chart axis with round numbers: given the smallest and largest value to show and the
 * number of divisions wanted, it returns a step of 1, 2, 2.5 or 5 times a power of ten and the
 * multiples of that step that enclose the values.
 */
using System;

namespace Zalvolin.Controls;

/// <summary>Escala de un eje con marcas redondas.</summary>
public static class EscalaEje
{
    /// <summary>
    /// Escala que abarca de <paramref name="min"/> a <paramref name="max"/> con unas
    /// <paramref name="divisiones"/> marcas de paso redondo. Los extremos son múltiplos del paso,
    /// así que un eje que contiene el cero tiene el cero en una marca. Ejemplo: 0 y 3.480 con 4
    /// divisiones dan paso 1.000 y eje de 0 a 4.000. El paso nunca baja de 1 (los rótulos van en
    /// euros sin decimales) y un rango vacío se abre hasta el paso siguiente, para que el eje
    /// nunca tenga alto cero.
    /// </summary>
    public static (double Min, double Max, double Paso) Calcular(double min, double max, int divisiones)
    {
        if (double.IsNaN(min) || double.IsInfinity(min)) min = 0;
        if (double.IsNaN(max) || double.IsInfinity(max)) max = 0;
        if (max < min) (min, max) = (max, min);
        divisiones = Math.Max(1, divisiones);

        double paso = Math.Max(1, Redondo((max - min) / divisiones));
        double desde = Math.Floor(min / paso) * paso;
        double hasta = Math.Ceiling(max / paso) * paso;
        // Sin recorrido (todo a cero, o un único valor que cae en una marca): una división más.
        if (hasta <= desde) hasta = desde + paso;
        return (desde, hasta, paso);
    }

    /// <summary>El primer 1, 2, 2,5, 5 o 10 por potencia de diez que no es menor que el valor.</summary>
    private static double Redondo(double valor)
    {
        if (valor <= 0) return 1;
        double potencia = Math.Pow(10, Math.Floor(Math.Log10(valor)));
        double fraccion = valor / potencia;
        double redondo = fraccion <= 1 ? 1 : fraccion <= 2 ? 2 : fraccion <= 2.5 ? 2.5 : fraccion <= 5 ? 5 : 10;
        return redondo * potencia;
    }
}
