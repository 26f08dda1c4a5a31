/* mcaduser: the Mathcad user API that EFI libraries link against, and the registry CEFIManager reads. */
#include <stdlib.h>
#include "mcadincl.h"

#define TRUE 1
#define FALSE 0

/* What the library being loaded registers; CEFIManager clears it before each load. */
static FUNCTIONINFO **functions;
static unsigned int functionCount;
static char **errorMessages;
static unsigned int errorCount;

const void *CreateUserFunction(void *hDLL, FUNCTIONINFO *info)
{
    FUNCTIONINFO **grown = realloc(functions, (functionCount + 1) * sizeof *grown);
    if (grown == NULL)
    {
        return NULL;
    }
    functions = grown;
    functions[functionCount++] = info;
    return info;
}

BOOL CreateUserErrorMessageTable(void *hDLL, unsigned int count, char *messages[])
{
    errorMessages = messages;
    errorCount = count;
    return TRUE;
}

unsigned int MathcadRegisteredFunctions(FUNCTIONINFO ***list)
{
    *list = functions;
    return functionCount;
}

unsigned int MathcadErrorMessageTable(char ***messages)
{
    *messages = errorMessages;
    return errorCount;
}

void MathcadClearRegistry(void)
{
    free(functions);
    functions = NULL;
    functionCount = 0;
    errorMessages = NULL;
    errorCount = 0;
}

char *MathcadAllocate(unsigned int size)
{
    return malloc(size);
}

void MathcadFree(char *p)
{
    free(p);
}

static void FreeColumns(double **columns, unsigned int cols)
{
    for (unsigned int c = 0; columns != NULL && c < cols; c++)
    {
        free(columns[c]);
    }
    free(columns);
}

static double **AllocateColumns(unsigned int rows, unsigned int cols)
{
    double **columns = calloc(cols, sizeof *columns);
    for (unsigned int c = 0; columns != NULL && c < cols; c++)
    {
        columns[c] = calloc(rows, sizeof **columns);
        if (columns[c] == NULL)
        {
            FreeColumns(columns, cols);
            return NULL;
        }
    }
    return columns;
}

BOOL MathcadArrayAllocate(COMPLEXARRAY *a, unsigned int rows, unsigned int cols, BOOL allocateReal, BOOL allocateImag)
{
    a->rows = rows;
    a->cols = cols;
    a->hReal = allocateReal ? AllocateColumns(rows, cols) : NULL;
    a->hImag = allocateImag ? AllocateColumns(rows, cols) : NULL;
    if ((allocateReal && a->hReal == NULL) || (allocateImag && a->hImag == NULL))
    {
        MathcadArrayFree(a);
        return FALSE;
    }
    return TRUE;
}

void MathcadArrayFree(COMPLEXARRAY *a)
{
    FreeColumns(a->hReal, a->cols);
    FreeColumns(a->hImag, a->cols);
    a->hReal = NULL;
    a->hImag = NULL;
}

BOOL isUserInterrupted(void)
{
    return FALSE;
}
