/* mcadincl.h: the Mathcad user EFI API that EFI libraries include and mcaduser serves. */
#ifndef MCADINCL_H
#define MCADINCL_H

#define COMPLEX_SCALAR 1
#define COMPLEX_ARRAY 2
#define STRING 8
#define MAX_ARGS 10

typedef int BOOL;
typedef long LRESULT;
#ifndef MAKELRESULT
#define MAKELRESULT(low, high) ((LRESULT)(((unsigned long)(high) & 0xFFFF) << 16 | ((unsigned long)(low) & 0xFFFF)))
#endif

typedef struct tagCOMPLEXSCALAR
{
    double real;
    double imag;
} COMPLEXSCALAR;

typedef struct tagCOMPLEXARRAY
{
    unsigned int rows;
    unsigned int cols;
    double **hReal;
    double **hImag;
} COMPLEXARRAY;

typedef struct tagMCSTRING
{
    char *str;
} MCSTRING;

typedef LRESULT (*LPCFUNCTION)(void * const result, const void * const arg1, ...);

typedef struct tagFUNCTIONINFO
{
    char *lpstrName;
    char *lpstrParameters;
    char *lpstrDescription;
    LPCFUNCTION lpfnMyCFunction;
    unsigned long returnType;
    unsigned int nArgs;
    unsigned long argType[MAX_ARGS];
} FUNCTIONINFO;

const void *CreateUserFunction(void *hDLL, FUNCTIONINFO *info);
BOOL CreateUserErrorMessageTable(void *hDLL, unsigned int count, char *messages[]);
char *MathcadAllocate(unsigned int size);
void MathcadFree(char *p);
BOOL MathcadArrayAllocate(COMPLEXARRAY *a, unsigned int rows, unsigned int cols, BOOL allocateReal, BOOL allocateImag);
void MathcadArrayFree(COMPLEXARRAY *a);
BOOL isUserInterrupted(void);

#endif
