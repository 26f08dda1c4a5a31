/* A sample Mathcad EFI library for the tests: a scalar function with an error path, an array function and a string function. */
#include <string.h>
#include "mcadincl.h"

static char *errors[] = { "can't divide by zero", "out of memory" };

static LRESULT Recip(COMPLEXSCALAR *const result, const COMPLEXSCALAR *const z)
{
    double norm = z->real * z->real + z->imag * z->imag;
    if (norm == 0)
    {
        return MAKELRESULT(1, 1);
    }
    result->real = z->real / norm;
    result->imag = -z->imag / norm;
    return 0;
}

static LRESULT Transpose(COMPLEXARRAY *const result, const COMPLEXARRAY *const a)
{
    if (!MathcadArrayAllocate(result, a->cols, a->rows, a->hReal != NULL, a->hImag != NULL))
    {
        return MAKELRESULT(2, 0);
    }
    for (unsigned int c = 0; c < a->cols; c++)
    {
        for (unsigned int r = 0; r < a->rows; r++)
        {
            if (a->hReal != NULL)
            {
                result->hReal[r][c] = a->hReal[c][r];
            }
            if (a->hImag != NULL)
            {
                result->hImag[r][c] = a->hImag[c][r];
            }
        }
    }
    return 0;
}

static LRESULT Reverse(MCSTRING *const result, const MCSTRING *const s)
{
    size_t n = strlen(s->str);
    result->str = MathcadAllocate(n + 1);
    for (size_t i = 0; i < n; i++)
    {
        result->str[i] = s->str[n - 1 - i];
    }
    result->str[n] = '\0';
    return 0;
}

static FUNCTIONINFO recip = { "recip", "z", "1/z", (LPCFUNCTION)Recip, COMPLEX_SCALAR, 1, { COMPLEX_SCALAR } };
static FUNCTIONINFO transpose = { "transpose", "M", "M transposed", (LPCFUNCTION)Transpose, COMPLEX_ARRAY, 1, { COMPLEX_ARRAY } };
static FUNCTIONINFO reverse = { "reverse", "s", "s reversed", (LPCFUNCTION)Reverse, STRING, 1, { STRING } };

__attribute__((constructor)) static void Register(void)
{
    CreateUserErrorMessageTable(NULL, 2, errors);
    CreateUserFunction(NULL, &recip);
    CreateUserFunction(NULL, &transpose);
    CreateUserFunction(NULL, &reverse);
}
